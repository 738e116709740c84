/*
 * Calculates and checks a form's second and third sections for every included "oktmoChild" panel.
 * calcRazd2 builds three monthly base figures for each panel from the coefficients, the monthly
 * indicators and the day counts. It sums them into НалБаза_всего and applies the t105 percentage
 * to get сумма_исчисленного. The computed amounts are added up per lblOktmo value into the
 * dictionary it returns. Validation appends ErrorItem entries to the caller's list, and the last
 * and second-to-last tabs are read through getPanelLast and tab indexes.
 */
using CommonLib;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoEnvd508 : NoEnvd509
    {
        /// <summary>
        /// The result maps each non-blank lblOktmo text to the sum of that code's rounded computed
        /// amounts, so duplicates accumulate: 1234.5 and 100.4 under one code give 1235 + 100 =
        /// 1335.
        /// </summary>
        override protected Dictionary<string, double> calcRazd2()
        {
            Dictionary<string, double> mapOktmo = new Dictionary<string, double>();
            processRazdels(razdel2 =>
            {
                // Panels of other ids and excluded panels are skipped, so they add nothing to the
                // form fields or the map.
                if (razdel2.Id != "oktmoChild") return;
                if (razdel2.Excluded) return;

                double d1 = findAtribValueById_dbl(razdel2, "БазДоход");
                double d2 = findAtribValueById_dbl(razdel2, "К1");
                double d3 = findAtribValueById_dbl(razdel2, "К2");

                // The three coefficients are multiplied once and reused for all three months.
                double d123 = d1 * d2 * d3;

                // i runs 1 to 3 to match the month-suffixed ids such as ФизПокМес1.
                for (int i = 1; i < 4; i++)
                {
                    double d1Mes = findAtribValueById_dbl(razdel2, "ФизПокМес" + i);
                    double d2Mes = findAtribValueById_dbl(razdel2, "КолДнейМес" + i);
                    double d2MesEnvd = findAtribValueById_dbl(razdel2, "КолДнейМесЕНВД" + i); //#475

                    string r = ""; //если не задано кол-во дней, то берем как 100% действия налога #653
                    double m = 1.0;
                    // When no day count above zero is entered, m stays 1.0 and the whole month
                    // counts; with 15 days in a 30-day month m is 0.5, so 2000 × 3 × 0.5 gives a
                    // base of 3000.
                    if (d2Mes > 0)
                    {
                        // A positive КолДнейМесЕНВД value replaces the calendar length of the
                        // month from getDaysInMonth.
                        double d2MonthDays = d2MesEnvd > 0 ? d2MesEnvd : getDaysInMonth(i); //#475
                        m = d2Mes / d2MonthDays;
                    }
                    double sumBaza = d123 * d1Mes * m;
                    r = getStringFromDouble(sumBaza);

                    //ограничение на кол-во знаков после запятой в базе #473 #477
                    TextBox1 tBaza = razdel2.findTextBoxById("НалБазаМес" + i);
                    // The computed text is restricted and written only when the box has AC set;
                    // otherwise the field keeps its current text.
                    if (tBaza.AC)
                    {
                        r = tBaza.getRestrictedValue(r);
                        tBaza.setTextIfAC(r);
                    }
                }

                //всего
                double dSum = sumElemsInArray(razdel2, new string[] { "НалБазаМес1", "НалБазаМес2", "НалБазаМес3", });
                string rSum = "";
                // A NaN total leaves НалБаза_всего set to an empty string.
                if (!double.IsNaN(dSum)) rSum = getIntegerStr(dSum).ToString();
                setCustomValuesToForm(razdel2, "НалБаза_всего", rSum);

                //исчисленный
                TextBox1 tbPerc = razdel2.findTextBoxById("t105");
                string perc = tbPerc.getText();
                // The computed amount and its map entry are produced only when t105 holds a
                // percentage.
                if (!string.IsNullOrWhiteSpace(perc))
                {
                    TextBox1 tb = razdel2.findTextBoxById("НалБаза_всего");
                    // Returning here leaves only this panel's lambda call, so the remaining panels
                    // are still processed.
                    if (tb.IsEmpty) return;

                    double d_baza_all = FormProcGeneric.getDouble(tb.getText(), false);
                    double d_perc = FormProcGeneric.getDouble(perc, false);

                    // For example, a total base of 10000 at 15 percent gives 1500.
                    double d_dohod = d_baza_all * d_perc / 100;

                    string r = getIntegerStr(d_dohod);
                    setCustomValuesToForm(razdel2, "сумма_исчисленного", r);

                    //#668 suma oktmo pri raschete - oizlogit v mapu
                    string cOktmo = findAtribValueById(razdel2, "lblOktmo");
                    if (!string.IsNullOrWhiteSpace(cOktmo))
                    {
                        // The map uses getDoubleRound, while the form field above uses
                        // getIntegerStr.
                        if (mapOktmo.ContainsKey(cOktmo)) mapOktmo[cOktmo] += getDoubleRound(d_dohod);
                        else
                        {
                            mapOktmo.Add(cOktmo, getDoubleRound(d_dohod));
                        }
                    }
                }

            }); //end processRazdels
            return mapOktmo;
        }
        /// <summary>
        /// Rounds to a whole number with midpoints away from zero: 2.5 becomes 3 and -2.5 becomes
        /// -3.
        /// </summary>
        double getDoubleRound(double d)
        {
            return Math.Round(d, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Presets К1 on the given panel, then renumbers the section-two headers.
        /// </summary>
        protected override void setInitialExtra(PanelMul pm)
        {
            TextBox1 t1 = findTextBoxById(pm, "К1");
            t1.setText("1.915");

            reloadHedersRazd2();
        }
        /// <summary>
        /// Converts the month within the quarter into a calendar month; quarter 3, month 2 gives
        /// (3-1)*3+2 = 8. A quarter number outside 1 to 4 yields a month that makes
        /// DateTime.DaysInMonth throw.
        /// </summary>
        int getDaysInMonth(int numMonthInQuart)
        {
            int numQuart = this.FormInfo.PeriodOnForm.Period.Num;
            int numMonth = (numQuart - 1) * 3 + numMonthInQuart;
            int numDaysInMonth = DateTime.DaysInMonth(this.FormInfo.PeriodOnForm.Year, numMonth);

            DateTime dt = new DateTime(this.FormInfo.PeriodOnForm.Year, numMonth, 1);
            log(string.Format("получаем дней в {0},{1}: {2}", dt.ToString("MMMM"), dt.Year, numDaysInMonth));
            return numDaysInMonth;
        }
        /// <summary>
        /// For ПризнакНП_r3, when isUl is true, only the "1" entry is offered; every other box uses
        /// the base filter.
        /// </summary>
        public override string[] filterRef(string[] sarr1, WpfFormsLib.classes.TextBox1 cbr)
        {
            if (cbr.Id == "ПризнакНП_r3" && abn.isUl())
            {
                return filterByRequisit(sarr1, new string[] { "1" });
            }
            else return base.filterRef(sarr1, cbr);
        }
        protected override void checkEnvd506(List<ErrorItem> list)
        {
            checkReqRazdel2(list);

            // This is the last tab index, while getPanelLast in NoEnvd509 uses the second-to-last
            // tab.
            int lastIdx = tab1.Items.Count - 1;
            PanelMul mainLast = getMainElementOfTabItemByIndexAsPanelMul(lastIdx);
            checkKpp(list);
            if (abn.isUl())
            {
                if (!mainLast.Excluded)
                {
                    addError(list, mainLast, ErrorItem.LVL_WARN, new object[] { "Cодержащий сведения о сумме расходов по приобретению ККТ, может быть заполнен только ИП, рекомендуем уточнить правильность его заполнения" });
                }
            }
            PanelMul pm = getPanelLast();
            TextBox1 t010 = get010();
            if (t010 != null && t010.getText().StartsWith("-"))
            {
                addError(list, t010, new object[] { "Значение не может быть отрицательным" });
            }
            string priz2 = pm.findTextBoxValueTrimmed("ПризнакНП_r3");
            TextBox1 t040 = get040();
            if (priz2 == "2")
            {
                // The value is parsed only when the box reports an integer, so long.Parse gets
                // digits here.
                if (t040.IsInteger)
                {
                    long cc = long.Parse(t040.getText());
                    if (cc < 0) addError(list, t040, new object[] { "значение должно быть больше нуля" });
                }
            }
        }
        /// <summary>
        /// Counts included oktmoChild panels; when there are none, the error is attached to the tab
        /// at index 2.
        /// </summary>
        void checkReqRazdel2(List<ErrorItem> list)
        {
            //если включен данный налоговый орган, то раздел 2 обязателен к заполнению
            int cntActive = 0;
            processRazdels(p => {
                if (p.Id == "oktmoChild" && !p.Excluded)
                {
                    cntActive++;
                }
            });

            if (cntActive == 0)
            {
                FrameworkElement fe = getMainElementOfTabItemByIndex(2);
                addError(list, fe, new object[] { "Раздел 2 обязателен для заполнения" });
            }
        }
        void checkKpp(List<ErrorItem> a)
        {
            TextBox1 t0 = findTextBoxById(pageFirst, "кпп_id");
            // Only a nine-character КПП is checked; Substring(4, 2) takes characters 5 and 6, so
            // "123435001" yields "35".
            if (t0.IsEmpty || t0.getText().Length != 9) return;
            //5-6 символ КПП:
            //- 35 - если КПП не составлено в соответствии с правилами постановки на учет иностранных организаций в Департаменте;
            //- 77 - если КПП составлено в соответствии с правилами постановки на учет иностранных организаций в Департаменте.

            string v1 = t0.getText();
            string v2 = v1.Substring(4, 2);
            if (v2 != "35" && v2 != "77") addError(a, t0, new object[] { "5 и 6 символ должны быть 35 или 77"
            });
        }
        /// <summary>
        /// The panel comes from getPanelLast, which is the second-to-last tab as overridden in
        /// NoEnvd509.
        /// </summary>
        TextBox1 get010()
        {
            PanelMul pm = getPanelLast();
            TextBox1 t = pm.findTextBoxById("СумНалИсчислОбщ");
            return t;
        }
        TextBox1 get040()
        {
            PanelMul pm = getPanelLast();
            TextBox1 t = pm.findTextBoxById("НалПУРасч_3");
            return t;
        }
        /// <summary>
        /// Numbers the oktmoChild panels 1, 2, 3 in the order getRazdelsById returns them and
        /// rebuilds each header from that number and the panel's lblOktmo.
        /// </summary>
        void reloadHedersRazd2()
        {
            var panels = getRazdelsById("oktmoChild");
            int count = 1;
            foreach (PanelMul p in panels)
            {
                string cs = getCounteredInBrackets(count);
                string cOktmo = p.findTextBoxValueTrimmed("lblOktmo");
                updateHeaderWithOktmo(p, cOktmo, cs);
                count++;
            }
        }
    }
}
