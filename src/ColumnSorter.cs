/*
 * Orders ListView items by the text of one subitem column, compared case-insensitively. The result
 * is flipped for descending order, and any other Order value makes every pair compare equal.
 */
using System.Windows.Forms;

public class ColumnSorter : System.Collections.IComparer
{
    private System.Collections.CaseInsensitiveComparer comparer = new System.Collections.CaseInsensitiveComparer();

    public int SortColumn { get; set; }

    public SortOrder Order { get; set; }

    public int Compare(object x, object y)
    {
        ListViewItem first = (ListViewItem)x;
        ListViewItem second = (ListViewItem)y;
        // SortColumn must be a valid subitem index in both items, or the SubItems indexer throws.
        int result = this.comparer.Compare(first.SubItems[this.SortColumn].Text, second.SubItems[this.SortColumn].Text);
        if (this.Order == SortOrder.Ascending)
        {
            return result;
        }
        if (this.Order == SortOrder.Descending)
        {
            return -result;
        }
        return 0;
    }
}
