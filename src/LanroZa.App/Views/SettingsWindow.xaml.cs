using System.ComponentModel;
using LanroZa.App.Services;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

// The Settings window: sections on the left (the native
// NavigationView), one page on the right. It is a view of AppModel
// like everything else here. A page is built the first time its
// section is selected and then kept, so it stays alive across
// navigation within this window.
public sealed partial class SettingsWindow
{
    private readonly AppModel _model;
    private readonly IAppShell _shell;
    private readonly Dictionary<string, (UIElement View, ISettingsPage Page)> _pages = new();
    private ISettingsPage? _current;
    private Task? _accountRefresh;

    internal SettingsWindow(AppModel model, IAppShell shell)
    {
        _model = model;
        _shell = shell;
        InitializeComponent();
        this.UseStandardChrome("LanroZa Settings", TitleBar, 860, 640, false, true);

        // A model mutation reaches whichever page is open — each page
        // owns that reaction.
        _model.PropertyChanged += OnModelChanged;
        // Unhooks from the model and hides the open page, so no page reacts to model changes once
        // the window is gone.
        Closed += (_, _) =>
        {
            IsClosed = true;
            _model.PropertyChanged -= OnModelChanged;
            _current?.Hidden();
            _current = null;
        };

        Navigate("general");
        // Not awaited; RunAsync catches every exception, so this task never faults unobserved.
        RefreshAccountAsync();
    }

    internal AppModel Model => _model;

    internal IAppShell Shell => _shell;

    // Set once the window has actually closed.
    internal bool IsClosed { get; private set; }

    // Selects a section in the nav, by the tag the XAML gave it; an
    // unknown tag selects the first section.
    public void Navigate(string page)
    {
        var item = Nav.MenuItems.OfType<NavigationViewItem>()
            .FirstOrDefault(i => string.Equals((string?)i.Tag, page, StringComparison.OrdinalIgnoreCase))
            ?? Nav.MenuItems.OfType<NavigationViewItem>().First();
        Nav.SelectedItem = item;
    }

    // One account refresh at a time: a call while one is still
    // running gets that one back.
    internal Task RefreshAccountAsync()
    {
        // Once the last refresh has completed, a new call starts a fresh one.
        if (_accountRefresh is not null && !_accountRefresh.IsCompleted)
            return _accountRefresh;
        return _accountRefresh = RunAsync(_model.RefreshAccountAsync, "refresh your account");
    }

    // A model operation the page asked for, with the user told the
    // rest. What it could not do, it says.
    internal async Task RunAsync(Func<Task> work, string what)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Log.Error($"settings: couldn't {what}", ex);
            _shell.ShowAlert($"Couldn't {what}: {ex.Message}");
        }
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Deselection (null item) and items without a string tag change nothing.
        if (args.SelectedItem is not NavigationViewItem item || item.Tag is not string tag)
            return;
        var (view, page) = PageFor(tag);
        // Reselecting the open page leaves it alone: no Hidden/Shown pair and no scroll reset.
        if (ReferenceEquals(page, _current))
            return;
        _current?.Hidden();
        _current = page;
        PageTitle.Text = (string)item.Content;
        PageHost.Child = view;
        // The scroller is shared by all pages, so without this a page would open at the previous
        // page's offset.
        Scroller.ChangeView(null, 0, null, disableAnimation: true);
        page.Shown();
    }

    private (UIElement View, ISettingsPage Page) PageFor(string tag)
    {
        if (!_pages.TryGetValue(tag, out var cached))
        {
            UserControl page = tag switch
            {
                "account" => new SettingsAccountPage(this),
                "encryption" => new SettingsEncryptionPage(this),
                "storage" => new SettingsStoragePage(this),
                "uploads" => new SettingsUploadsPage(this),
                "about" => new SettingsAboutPage(this),
                _ => new SettingsGeneralPage(this),
            };
            // Every page type must be both a UserControl and an ISettingsPage; otherwise this cast
            // throws.
            cached = (page, (ISettingsPage)page);
            _pages[tag] = cached;
        }
        return cached;
    }

    // The model's say-so, to the page on screen.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
        => _current?.ModelChanged(e.PropertyName);
}
