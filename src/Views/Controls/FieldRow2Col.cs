/*
 * Builds the row in code: a two-column Grid whose fixed 200-pixel first column holds the bold
 * label and whose star column holds the selectable value, with both texts wrapping. Label, Value
 * and RowBackground only forward to the two TextBlocks and the Grid, so they are plain properties,
 * not dependency properties, and cannot be binding targets.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace alteNor.Views.Controls;

/// <summary>
/// One label / value row of the client details Info tab.
/// </summary>
public sealed class FieldRow2Col : UserControl
{
    private readonly Grid _root = new() { Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 16 };
    private readonly TextBlock _label = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _value = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    public FieldRow2Col()
    {
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The label needs no SetColumn call because it stays in column 0 by default.
        Grid.SetColumn(_value, 1);
        _root.Children.Add(_label);
        _root.Children.Add(_value);
        Content = _root;
    }

    public string Label
    {
        get => _label.Text;
        set => _label.Text = value;
    }

    public string Value
    {
        get => _value.Text;
        set => _value.Text = value;
    }

    public Brush? RowBackground
    {
        get => _root.Background;
        set => _root.Background = value;
    }
}
