using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace LanroZa.App.Views;

[ContentProperty(Name = nameof(Action))]
public sealed partial class SettingsCard : UserControl
{
    /// <summary>
    /// Through ContentProperty, a child element written in XAML becomes the Action at the trailing
    /// edge.
    /// </summary>
    public SettingsCard() => InitializeComponent();

    public string Header
    {
        get => HeaderView.Text;
        set => HeaderView.Text = value;
    }

    public string Description
    {
        get => DescriptionView.Text;
        set
        {
            DescriptionView.Text = value;
            // A card with no subtitle sits its header level with the action.
            DescriptionView.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string Glyph
    {
        get => IconView.Glyph;
        set
        {
            IconView.Glyph = value;
            // With no glyph, the icon is collapsed so an empty icon never takes space in the first
            // column.
            IconView.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // Expansion content laid out under the row.
    public object? Details
    {
        get => DetailsView.Content;
        set
        {
            DetailsView.Content = value;
            // The details row shows only when there is content, so a plain card stays one row
            // tall.
            DetailsView.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // What sits at the trailing edge: a switch, a button, usage text.
    public object? Action
    {
        get => ActionView.Content;
        // Unlike the other parts, a null Action leaves the presenter visible but empty.
        set => ActionView.Content = value;
    }
}
