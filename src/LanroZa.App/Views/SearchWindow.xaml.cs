using LanroZa.App.Services;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace LanroZa.App.Views;

/// <summary>One result row: the item's name, the folder it is in, and its icon.</summary>
public sealed record SearchRow(string Name, string Location, string Glyph, SearchResult Result);

/// <summary>
/// Finds files and folders in the LanroZa folder by name, from the local listing, and opens or
/// reveals the one picked. Created once and kept: the hot key and the flyout's
/// Search button toggle it.
/// </summary>
public sealed partial class SearchWindow : Window
{
    private const double WindowWidth = 560;
    private const double WindowHeight = 420;

    private readonly AppModel _model;
    private readonly IAppShell _shell;

    internal SearchWindow(AppModel model, IAppShell shell)
    {
        _model = model;
        _shell = shell;
        InitializeComponent();
        this.UsePopupChrome("Search LanroZa", new DesktopAcrylicBackdrop());
        // Clicking elsewhere puts it away, as with the flyout.
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated) Hide(); };
        // Alt+F4 hides it too: the same window is shown again next time.
        AppWindow.Closing += (_, e) => { e.Cancel = true; Hide(); };
        Render([]);
    }

    /// <summary>Shows the window with the query selected, or hides it when it is showing.</summary>
    public void Toggle()
    {
        if (AppWindow.IsVisible)
        {
            Hide();
            return;
        }
        this.Resize(WindowWidth, WindowHeight);
        this.CenterOnPointerMonitor(0.25);
        this.BringToFront();
        QueryBox.Focus(FocusState.Programmatic);
        QueryBox.SelectAll();
        // The folder may have changed while the window was hidden.
        Search();
    }

    private void Hide() => AppWindow.Hide();

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e) => Search();

    private void Search()
    {
        var query = QueryBox.Text.Trim();
        IReadOnlyList<SearchResult> results = [];
        try
        {
            if (query.Length > 0) results = _model.Search(query);
        }
        catch (Exception ex)
        {
            Log.Error("search failed", ex);
        }
        Render(results);
        EmptyText.Text = query.Length == 0 ? "Type a name to search." : $"Nothing named “{query}”.";
    }

    private void Render(IReadOnlyList<SearchResult> results)
    {
        var rows = results
            .Select(r => new SearchRow(r.Node.Name, r.Location, SearchFileKind.Glyph(r.Node.Name, r.Node.IsFolder), r))
            .ToList();
        ResultList.ItemsSource = rows;
        ResultList.SelectedIndex = rows.Count > 0 ? 0 : -1;
        ResultList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        RenderButtons();
    }

    private void RenderButtons()
    {
        var selected = ResultList.SelectedItem is SearchRow;
        OpenButton.IsEnabled = selected;
        RevealButton.IsEnabled = selected;
    }

    private void ResultList_SelectionChanged(object sender, SelectionChangedEventArgs e) => RenderButtons();

    /// <summary>A click selects a result; a double click opens it.</summary>
    private void ResultList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => RunSelected(_shell.OpenPath);

    private void Open_Click(object sender, RoutedEventArgs e) => RunSelected(_shell.OpenPath);

    private void Reveal_Click(object sender, RoutedEventArgs e) => RunSelected(_shell.RevealPath);

    private void Root_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var count = ResultList.Items.Count;
        switch (e.Key)
        {
            case VirtualKey.Escape:
                Hide();
                break;
            // Enter on a button presses that button instead.
            case VirtualKey.Enter when e.OriginalSource is not Button:
                RunSelected(_shell.OpenPath);
                break;
            // The arrows move through the results while the typing stays in the box.
            case VirtualKey.Down when count > 0:
                ResultList.SelectedIndex = Math.Min(count - 1, ResultList.SelectedIndex + 1);
                ResultList.ScrollIntoView(ResultList.SelectedItem);
                break;
            case VirtualKey.Up when count > 0:
                ResultList.SelectedIndex = Math.Max(0, ResultList.SelectedIndex - 1);
                ResultList.ScrollIntoView(ResultList.SelectedItem);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Hides first, so what opens is not behind the window, then acts on the selected
    /// item's path in the folder.</summary>
    private void RunSelected(Action<string> action)
    {
        if (ResultList.SelectedItem is not SearchRow row) return;
        Hide();
        var node = row.Result.Node;
        action(_model.Host?.PathForNode(node.Id) ?? Path.Combine(row.Result.Location, node.Name));
    }
}
