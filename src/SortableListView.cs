/*
 * A ListView that sorts its rows when a GridView column header is clicked: ascending by the path of
 * the column's DisplayMemberBinding, descending on a second click of the same header. Columns with
 * no DisplayMemberBinding (such as image columns) don't sort.
 */
namespace TitloviTest
{
  using System.ComponentModel;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Data;

  /// <summary>
  /// A ListView whose GridView columns sort the items when their header is clicked.
  /// </summary>
  public class SortableListView : ListView
  {
    private GridViewColumn lastColumn;
    private ListSortDirection lastDirection = ListSortDirection.Ascending;

    public SortableListView()
    {
      this.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
    }

    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
      GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
      if (header == null || header.Column == null)
        return;

      Binding binding = header.Column.DisplayMemberBinding as Binding;
      if (binding == null || binding.Path == null)
        return;

      ListSortDirection direction = ListSortDirection.Ascending;
      if (header.Column == lastColumn && lastDirection == ListSortDirection.Ascending)
        direction = ListSortDirection.Descending;

      // The ItemCollection hands the sort on to the default collection view of ItemsSource.
      this.Items.SortDescriptions.Clear();
      this.Items.SortDescriptions.Add(new SortDescription(binding.Path.Path, direction));

      lastColumn = header.Column;
      lastDirection = direction;
    }
  }
}
