using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

/// <summary>Favorites → Organize favorites: rename, reorder (buttons or drag), file into folders, remove.</summary>
public partial class FavoritesDialog : Window
{
    private readonly FavoritesDialogViewModel _viewModel;
    private Point _dragStart;
    private FavoriteEditItem? _dragItem;

    public FavoritesDialog(FavoritesDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;

    private static T? Ancestor<T>(object source) where T : DependencyObject
    {
        var current = source as DependencyObject;
        while (current is not null and not T)
        {
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }

        return current as T;
    }

    private void OnRowsPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press in the name box edits the name; elsewhere on a favorite it may start a drag.
        _dragItem = Ancestor<TextBox>(e.OriginalSource) is null
            ? Ancestor<ListBoxItem>(e.OriginalSource)?.DataContext as FavoriteEditItem
            : null;
        _dragStart = e.GetPosition(RowList);
    }

    private void OnRowsPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point position = e.GetPosition(RowList);
        if (System.Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && System.Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        FavoriteEditItem item = _dragItem;
        _dragItem = null;
        DragDrop.DoDragDrop(RowList, new DataObject(typeof(FavoriteEditItem), item), DragDropEffects.Move);
    }

    private void OnRowsDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(FavoriteEditItem)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnRowsDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(FavoriteEditItem)) is not FavoriteEditItem item)
        {
            return;
        }

        // On a row: before it, or after it when dropped on its lower half; on the empty area:
        // among the favorites in no folder.
        ListBoxItem? row = Ancestor<ListBoxItem>(e.OriginalSource);
        bool after = row is not null && e.GetPosition(row).Y > row.ActualHeight / 2;
        _viewModel.Drop(item, row?.DataContext, after);
        e.Handled = true;
    }
}
