using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace LanroZa.App.Views.Controls;

/// <summary>One row of the numbered setup steps: a numbered badge that turns
/// into a done badge once the step is done, a title with its detail underneath,
/// and the step's own control.</summary>
public sealed partial class StepRow : UserControl
{
    bool _isDone;

    public StepRow()
    {
        InitializeComponent();
    }

    public int Number
    {
        // Reads back from the badge text, so a badge that was never numbered, or holds anything
        // but an integer, reads as 0.
        get => int.TryParse(NumberText.Text, out var value) ? value : 0;
        // Formatted with the invariant culture so the badge text does not vary with the user's
        // regional settings.
        set => NumberText.Text = value.ToString(CultureInfo.InvariantCulture);
    }

    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value;
    }

    public string Subtitle
    {
        get => SubtitleText.Text;
        set => SubtitleText.Text = value;
    }

    /// <summary>The step's own control, shown while the step is not done.</summary>
    public object? Action
    {
        get => ActionHost.Content;
        set => ActionHost.Content = value;
    }

    /// <summary>A finished step shows its done badge in place of the control.</summary>
    public bool IsDone
    {
        get => _isDone;
        // All three visibilities change together, so exactly one badge shows and the step's
        // control is hidden once done.
        set
        {
            _isDone = value;
            DoneBadge.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            PendingBadge.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            ActionHost.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
