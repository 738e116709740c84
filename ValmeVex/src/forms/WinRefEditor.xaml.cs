/*
 * Edits the rows of the local [reference] table (category, code, value) in a grid. OK closes with
 * true; updateToDb then replaces the table's rows with the edited ones.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonLib.SQL;

namespace ValmeVex.forms
{
    public partial class WinRefEditor : Window
    {
        /// <summary>
        /// One editable grid row; the grid writes edited cells back through these setters.
        /// </summary>
        public class RefRow
        {
            public string Category { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }

        private readonly DinamicSQLGeneric sql;
        private readonly ObservableCollection<RefRow> rows;

        public WinRefEditor(DinamicSQLGeneric sql1)
        {
            InitializeComponent();
            sql = sql1;
            // Rows load ordered by category, then key; a column value that is not a string becomes
            // null through the as cast.
            rows = new ObservableCollection<RefRow>(sql.ExecuteQuery("select ref_category, ref_key, ref_value from [reference] order by ref_category, ref_key")
                .Select(r => new RefRow { Category = r["REF_CATEGORY"] as string, Key = r["REF_KEY"] as string, Value = r["REF_VALUE"] as string }));
            // Binding the ObservableCollection means edits in the grid change rows, which
            // updateToDb later reads.
            grid1.ItemsSource = rows;
        }

        public void updateToDb()
        {
            // The table is emptied before the loop re-inserts the edited rows. Rows with a blank
            // category or key are dropped, and duplicates are inserted as they stand.
            sql.ExecuteNonQuery("delete from [reference]");
            foreach (var r in rows.Where(r => !string.IsNullOrWhiteSpace(r.Category) && !string.IsNullOrWhiteSpace(r.Key)))
                sql.ExecuteNonQuery("insert into [reference] (ref_category, ref_key, ref_value) values (@par1, @par2, @par3)", r.Category, r.Key, r.Value);
        }

        private void PanelOkCancel_OnOkClick(object obj)
        {
            // Commits any cell still in edit, so its value reaches its RefRow before updateToDb
            // reads the rows.
            grid1.CommitEdit();
            DialogResult = true;
        }
    }
}
