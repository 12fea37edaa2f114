using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace LanroZa.App.Views.Controls;

/// <summary>The page heading the setup pages share: a glyph, a title and a
/// description beside it.</summary>
public sealed partial class EncryptionHeader : UserControl
{
    public EncryptionHeader()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each property writes straight through to its named element, so the control holds no state of
    /// its own and reads back whatever the element shows.
    /// </summary>
    public string Glyph
    {
        get => Icon.Glyph;
        set => Icon.Glyph = value;
    }

    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value;
    }

    public string Message
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

}
