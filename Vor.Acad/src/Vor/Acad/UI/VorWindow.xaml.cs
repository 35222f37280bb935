/*
 * Hosts the view model in a WPF window and gives it dialog callbacks for prompts and file picking.
 * It relays events both ways between the view model and the layer list, block tree and sheet view.
 * It starts drags of source keys from the lists, and the sheet view reports drops back to the view
 * model. It asks the view model to confirm closing and closes the book once the window is gone.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Vor.Acad.Services;
using Vor.Core;

namespace Vor.Acad.UI;

/// <summary>Окно расширения.</summary>
public partial class VorWindow : Window
{
    private Point _dragStart;
    private bool _closingConfirmed;

    public VorWindow(VorViewModel vm)
    {
        InitializeComponent();
        Vm = vm;
        DataContext = vm;

        vm.Prompt = (text, buttons, icon, def) =>
            MessageBox.Show(this, text, "ВОР в Excel", buttons, icon, def);
        vm.PickFile = PickFile;

        vm.SheetChanged += () =>
        {
            // The sheet is set before its marks, and the highlight is redrawn without reveal, so
            // no status text is produced.
            SheetView.Sheet = vm.Sheet;
            SheetView.SetMarks(vm.Marks());
            ShowHighlight(false);
        };
        vm.HighlightChanged += ShowHighlight;
        vm.PropertyChanged += (_, e) =>
        {
            // After a category switch, picked sources are re-read from the control that now
            // applies: the single tree node for blocks, or every selected row for layers.
            if (e.PropertyName == nameof(VorViewModel.Category))
                vm.SetPickedSources(vm.IsBlocks
                    ? new[] { BlockTree.SelectedItem as SourceItem }
                    : LayerList.SelectedItems.OfType<SourceItem>().ToArray());
        };
        LayerList.SelectionChanged += (_, _) =>
            vm.SetPickedSources(LayerList.SelectedItems.OfType<SourceItem>());
        BlockTree.SelectedItemChanged += (_, _) =>
            vm.SetPickedSources(new[] { BlockTree.SelectedItem as SourceItem });
        vm.MarksChanged += () => SheetView.SetMarks(vm.Marks());
        vm.SelectCellRequested += (row, col) =>
        {
            SheetView.Select(row, col, true);
            SheetView.Focus();
        };
        SheetView.CellSelected += (_, e) => vm.SelectCell((e.Row, e.Col));
        // The drop hands the target row, column and dragged keys to the view model.
        SheetView.CellDropped += (_, e) => vm.Drop(e.Row, e.Col, e.Drag.Keys);
    }

    public VorViewModel Vm { get; }

    private void ShowHighlight(bool reveal)
    {
        // `here` holds cells on the current sheet and `others` holds names of other sheets with
        // matching data.
        var (here, others) = Vm.Highlight();
        SheetView.SetHighlight(here, reveal);
        // At most six sheet names are listed. For example, with nine others the status shows six
        // names followed by " и ещё 3".
        if (reveal && others.Count > 0)
            Vm.Status = (here.Count > 0 ? "Также на других листах: " : "Данные на других листах: ")
                      + string.Join(", ", others.Take(6))
                      + (others.Count > 6 ? $" и ещё {others.Count - 6}" : "")
                      + ". Щёлкните адрес под строкой, чтобы перейти.";
    }

    /// <summary>Палитра не наследует тему редактора — применяем свою.</summary>
    public void ApplyTheme(bool dark)
    {
        var uri = new Uri("/Vor.Acad;component/UI/Themes/" + (dark ? "Dark" : "Light") + ".xaml",
            UriKind.Relative);
        // Replaces the first merged dictionary, so the theme dictionary must sit at index 0.
        Resources.MergedDictionaries[0] = (ResourceDictionary)Application.LoadComponent(uri);
    }

    private string? PickFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Книга Excel с ведомостью объёмов работ",
            Filter = "Книги Excel (*.xlsx; *.xlsm; *.xlsb)|*.xlsx;*.xlsm;*.xlsb|Все файлы (*.*)|*.*",
            CheckFileExists = true,
        };
        // The open book's path takes precedence over the remembered one for the starting folder
        // and file name.
        var hint = Vm.FilePath ?? Vm.RememberedBook;
        if (hint != null)
        {
            dlg.InitialDirectory = System.IO.Path.GetDirectoryName(hint);
            dlg.FileName = System.IO.Path.GetFileName(hint);
        }
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The flag stops a second confirmation once closing has been approved.
        if (_closingConfirmed) return;
        if (!Vm.ConfirmClose()) { e.Cancel = true; return; }
        _closingConfirmed = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Vm.CloseBook();
    }

    private void DragStartDown(object sender, MouseButtonEventArgs e)
        => _dragStart = e.GetPosition(null);

    private bool DragReady(MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return false;
        // A drag begins only with the left button held and movement past the system threshold on
        // either axis, measured from the point saved by DragStartDown.
        var d = e.GetPosition(null) - _dragStart;
        return Math.Abs(d.X) > SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(d.Y) > SystemParameters.MinimumVerticalDragDistance;
    }

    private void LayerDragMove(object sender, MouseEventArgs e)
    {
        // Presses that land on a scrollbar are ignored, so scrolling the list never starts a drag.
        if (!DragReady(e) || e.OriginalSource is not DependencyObject src
            || Ancestor<System.Windows.Controls.Primitives.ScrollBar>(src) != null) return;
        var item = Ancestor<System.Windows.Controls.ListBoxItem>(src);
        if (item?.DataContext is not LayerRow row) return;
        // перетаскивание выделенной пачки целиком; иначе — строку под курсором
        var keys = LayerList.SelectedItems.Cast<LayerRow>().ToList();
        if (!keys.Contains(row)) keys = new System.Collections.Generic.List<LayerRow> { row };
        DoDrag(item, keys.Select(k => k.Key).ToList());
    }

    private void BlockDragMove(object sender, MouseEventArgs e)
    {
        if (!DragReady(e) || e.OriginalSource is not DependencyObject src
            || Ancestor<System.Windows.Controls.Primitives.ScrollBar>(src) != null
            || Ancestor<System.Windows.Controls.ComboBox>(src) != null) return; // список открыт — это выбор приёмника
        var item = Ancestor<System.Windows.Controls.TreeViewItem>(src);
        if (item?.DataContext is not BlockNode node) return;
        DoDrag(item, new System.Collections.Generic.List<SourceKey> { node.Key });
    }

    private void DoDrag(DependencyObject from, System.Collections.Generic.IList<SourceKey> keys)
    {
        // Without an open book nothing is dragged; the status tells the user what to do.
        if (!Vm.HasBook) { Vm.Status = "Сначала откройте книгу Excel — кнопка «Открыть книгу Excel…» справа."; return; }
        // The payload travels under SourceDrag's own format. The titles joined by " + " are added
        // as text for targets that accept only text.
        var data = new DataObject(SourceDrag.Format, new SourceDrag(keys));
        data.SetText(string.Join(" + ", keys.Select(k => k.Title)));
        DragDrop.DoDragDrop(from, data, DragDropEffects.Copy);
    }

    /// <summary>The nearest visual ancestor of type T (the element itself included), or null.</summary>
    private static T? Ancestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    private void BindingDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click jumps to the binding even when its cell is on another sheet, unlike a
        // single click.
        if (BindingList.SelectedItem is BindingRow row) Vm.GoToCommand.Execute(row);
    }

    private void BindingSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // одинарный щелчок по строке-связке — переход к её ячейке на текущем листе
        if (BindingList.SelectedItem is BindingRow row && row.Cell.Sheet == Vm.SheetName)
            Vm.GoToCommand.Execute(row);
    }
}
