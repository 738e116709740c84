/*
 * Picks the period to copy a form into. It offers every period of the processors' categories from
 * the start of the first processor to the end of the last, except the current one; periods that
 * already hold a calculation of the form for the abonent are marked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib.SQL;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;

namespace ValmeVex.forms
{
    public partial class WinSelectPeriod : Window
    {
        public WinSelectPeriod(Abonent abn, List<ProcInfo> procs, PeriodInfo current, PeriodInfo start, PeriodInfo end, DinamicSQLGeneric sql)
        {
            InitializeComponent();
            tbAbn.Text = abn.NameOrFio + ", текущий период: " + current.verboseAny();
            var names = procs.Select(p => p.getIdentifier()).ToList();
            var saved = sql.ExecuteQuery("select distinct fh_period, form_name from history join form on form_id=fh_form_id where fh_abn_id=@par1 and fh_date_delete is null", abn.Id)
                .Where(r => names.Contains(r["FORM_NAME"] as string)).Select(r => r["FH_PERIOD"] as string).ToList();
            var periods = procs.SelectMany(p => p.getAvailablePeriods()).GroupBy(p => p.Name).Select(g => g.First());
            for (int y = start.Year; y <= end.Year; y++)
                foreach (var p in periods)
                {
                    var pi = new PeriodInfo(p, y);
                    if (pi >= start && pi <= end && pi.getFull() != current.getFull())
                        listBox1.Items.Add(new KeyValuePair<PeriodInfo, string>(pi, pi.verboseAny() + (saved.Contains(pi.getFull()) ? " (есть расчет)" : "")));
                }
            panelOk.OkButtonEnable = false;
        }

        public PeriodInfo getPeriod()
        {
            return ((KeyValuePair<PeriodInfo, string>)listBox1.SelectedItem).Key;
        }

        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            panelOk.OkButtonEnable = listBox1.SelectedItem != null;
        }

        private void PanelOkCancel_OnOkClick(object obj)
        {
            DialogResult = true;
        }
    }
}
