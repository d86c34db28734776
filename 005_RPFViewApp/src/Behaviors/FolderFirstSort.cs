/*
 * Attached behavior that takes over DataGrid header-click sorting so folder rows stay grouped
 * apart from file rows. Setting IsEnabled to true on a DataGrid stores a fresh per-grid SortState,
 * handles the Sorting event itself and watches ItemsSource. A header click records the column's
 * member and the flipped direction. Apply then updates every column's arrow and installs an
 * EntryComparer as CustomSort on the grid's default ListCollectionView. When ItemsSource changes,
 * the stored sort is applied again to the new view. Setting IsEnabled to false unhooks both
 * handlers but leaves the stored state on the grid.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RPFView.App.ViewModels;

namespace RPFView.App.Behaviors;

/// <summary>Folders always sort together and ahead of files, whatever column is clicked and in
/// either direction. The behavior installs a comparer on the DataGrid's ListCollectionView. Within
/// each group, rows sort by the clicked column, and ties are broken by name.</summary>
public static class FolderFirstSort
{
    /// <summary>
    /// Defaults to false. Only a change of value reaches OnIsEnabledChanged, which does the hooking
    /// and unhooking.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(FolderFirstSort), new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Private per-grid holder for the active member and direction. It is created on enable and
    /// read by both handlers, so a grid enabled before either handler runs always has one.
    /// </summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(SortState), typeof(FolderFirstSort));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Non-DataGrid targets are ignored. The ItemsSource descriptor can be null, hence the
    /// null-conditional calls.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        var itemsSource = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
        if (e.NewValue is true)
        {
            grid.SetValue(StateProperty, new SortState());
            grid.Sorting += OnSorting;
            itemsSource?.AddValueChanged(grid, OnItemsSourceChanged);
        }
        else
        {
            grid.Sorting -= OnSorting;
            itemsSource?.RemoveValueChanged(grid, OnItemsSourceChanged);
        }
    }

    private static void OnSorting(object sender, DataGridSortingEventArgs e)
    {
        if (sender is not DataGrid grid || grid.GetValue(StateProperty) is not SortState state) return;
        // Marked handled before the member check, so the DataGrid's built-in SortDescriptions sort
        // never runs. A column without SortMemberPath therefore ignores the click.
        e.Handled = true;
        string member = e.Column.SortMemberPath;
        if (string.IsNullOrEmpty(member)) return;
        state.Member = member;
        // The direction toggles from the column's current arrow: null (first click) becomes
        // Ascending, Ascending becomes Descending, and Descending becomes Ascending.
        state.Direction = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        Apply(grid, state);
    }

    private static void OnItemsSourceChanged(object sender, EventArgs e)
    {
        // A new source gets a fresh default view, so the active sort is applied again.
        if (sender is DataGrid grid && grid.GetValue(StateProperty) is SortState { Member: not null } state) Apply(grid, state);
    }

    private static void Apply(DataGrid grid, SortState state)
    {
        // Only columns whose SortMemberPath equals the stored member show an arrow; all others are
        // cleared.
        foreach (DataGridColumn column in grid.Columns)
            column.SortDirection = column.SortMemberPath == state.Member ? state.Direction : null;
        // If the default view is not a ListCollectionView, the arrows change but the rows are not
        // re-sorted.
        if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is ListCollectionView view)
            view.CustomSort = new EntryComparer(state.Member, state.Direction);
    }

    private sealed class SortState
    {
        public string Member { get; set; }
        public ListSortDirection Direction { get; set; }
    }

    private sealed class EntryComparer : IComparer
    {
        private readonly string _member;
        private readonly ListSortDirection _direction;

        public EntryComparer(string member, ListSortDirection direction) { _member = member; _direction = direction; }

        public int Compare(object x, object y)
        {
            // Only entry rows are sortable; any other row type sorts as equal.
            if (x is not EntryItemViewModel a || y is not EntryItemViewModel b) return 0;

            // The folder/file group decides first and does not depend on the direction.
            int group = a.SortGroup.CompareTo(b.SortGroup);
            // The group result returns before the direction is applied, so a descending sort does
            // not reverse the folder/file order.
            if (group != 0) return group;

            // Any member not listed here, such as a name column, yields 0 and falls through to the
            // name tie-break. Sorting such a column descending gives Z before A within each group.
            int c = _member switch
            {
                "Info.Size" => a.Info.Size.CompareTo(b.Info.Size),
                "Info.StoredSize" => a.Info.StoredSize.CompareTo(b.Info.StoredSize),
                "TypeText" => StringComparer.OrdinalIgnoreCase.Compare(a.TypeText, b.TypeText),
                "Details" => StringComparer.OrdinalIgnoreCase.Compare(a.Details, b.Details),
                "Modified" => Nullable.Compare(a.Modified, b.Modified),
                _ => 0
            };
            // The name tie-break also passes through the direction below. Equal sizes sorted
            // descending therefore list names Z to A.
            if (c == 0) c = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            return _direction == ListSortDirection.Descending ? -c : c;
        }
    }
}
