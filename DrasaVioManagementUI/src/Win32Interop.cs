using System.Windows.Forms;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// The list view helpers the Windows header and list messages give, done with the list view's
    /// own members so they work where user32 is not there.
    /// </summary>
    public static class Win32Interop
    {
        private const string Ascending = " \u25B2";
        private const string Descending = " \u25BC";

        /// <summary>
        /// Marks the sorted column's header with an arrow for its order and clears the others.
        /// </summary>
        public static void SetSortIcon(ListView listView, int column, SortOrder order)
        {
            foreach (ColumnHeader header in listView.Columns)
            {
                string text = header.Text;
                if (text.EndsWith(Ascending) || text.EndsWith(Descending))
                    text = text.Substring(0, text.Length - Ascending.Length);
                if (header.Index == column && order != SortOrder.None)
                    text += order == SortOrder.Ascending ? Ascending : Descending;
                header.Text = text;
            }
        }

        /// <summary>
        /// Selects every row, the rows of a virtual list included.
        /// </summary>
        public static void SelectAll(ListView listView)
        {
            int count = listView.VirtualMode ? listView.VirtualListSize : listView.Items.Count;
            listView.BeginUpdate();
            for (int i = 0; i < count; i++)
                listView.SelectedIndices.Add(i);
            listView.EndUpdate();
        }
    }
}
