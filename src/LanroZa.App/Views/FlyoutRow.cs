/*
 * Builds a three-column row with an icon in an auto-width first column, a title filling the
 * middle, and an auto-width last column where a caption text and a smaller glyph share one cell.
 * Detail writes its string to both of these, and DetailIsGlyph chooses which one is shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

/// <summary>
/// A glyph • title • detail row. The detail is shown either as caption text
/// or as a glyph.
/// </summary>
public sealed class FlyoutRow : Grid
{
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly FontIcon _detailGlyph;

    public FlyoutRow()
    {
        _icon = new FontIcon { FontSize = 16 };
        _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _detail = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _detailGlyph = new FontIcon { FontSize = 12, Visibility = Visibility.Collapsed };

        ColumnSpacing = 12;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // These lookups run in the constructor, so the application resources must already be
        // loaded when a row is created, and a missing key throws.
        _detail.Style = (Style)Application.Current.Resources["CaptionSecondaryStyle"];
        _detailGlyph.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        // _icon gets no column setting, so it stays in the default column 0.
        SetColumn(_title, 1);
        SetColumn(_detail, 2);
        SetColumn(_detailGlyph, 2);

        Children.Add(_icon);
        Children.Add(_title);
        Children.Add(_detail);
        Children.Add(_detailGlyph);
    }

    public string Glyph
    {
        get => _icon.Glyph;
        set => _icon.Glyph = value;
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public string Detail
    {
        get => _detail.Text;
        set
        {
            _detail.Text = value;
            // Because both views hold the same string, toggling DetailIsGlyph later switches the
            // display without setting Detail again.
            _detailGlyph.Glyph = value;
        }
    }

    public bool DetailIsGlyph
    {
        get => _detailGlyph.Visibility == Visibility.Visible;
        // The glyph starts collapsed and the text visible, so this reads false until set true.
        set
        {
            _detailGlyph.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _detail.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
