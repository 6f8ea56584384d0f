/*
 * AddNewItem adds each row, names it by its key and gives it one empty cell per column.
 * setColumnValue and getColumnValue then fill and read the row, finding a cell by its column's
 * name. All values are held as text.
 */
using System.Windows.Forms;

namespace EPagamentosWebSCom
{
    /// <summary>
    /// A details ListView whose rows are keyed by name (ListViewItem.Name) and whose cells are
    /// read and written by column name.
    /// </summary>
    public class eListView : ListView
    {
        public void AppendColumn(string name, string text, int width, HorizontalAlignment align, ColumnType type, int decimals = 0, string format = "", bool key = false)
        {
            Columns.Add(name, text, width, align, -1);
        }

        public int AddNewItem(string key)
        {
            ListViewItem item = Items.Add(key, "", -1);
            // The padding gives every column that exists at this point a cell, so setColumnValue
            // can index any of them.
            while (item.SubItems.Count < Columns.Count)
            {
                item.SubItems.Add("");
            }
            return item.Index;
        }

        public void setColumnValue(int row, string column, object value)
        {
            // A column name that is not found gives index -1, and SubItems then throws
            // ArgumentOutOfRangeException.
            Items[row].SubItems[Columns.IndexOfKey(column)].Text = value == null ? "" : value.ToString();
        }

        public object getColumnValue(int row, string column, bool formatted)
        {
            return Items[row].SubItems[Columns.IndexOfKey(column)].Text;
        }

        public object getColumnValue(string column, bool formatted)
        {
            // Needs a selected row; with none, SelectedItems[0] throws.
            return getColumnValue(SelectedItems[0].Index, column, formatted);
        }

        public void setSelectedItem(int row)
        {
            // Other selections are cleared first, so only this row ends up selected.
            SelectedItems.Clear();
            Items[row].Selected = true;
            Items[row].Focused = true;
            Items[row].EnsureVisible();
        }
    }
}
