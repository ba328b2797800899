using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Data;
using GalnoRel.Core;

namespace GalnoRel.App.Kiosk;

/// <summary>Puts a <see cref="TextBlock"/> together from styled text, without rebuilding it each time.</summary>
public static class StyledInlines
{
    /// <summary>
    /// Weak keys: a block listed here is not kept alive by this table. A block being listed means
    /// this class set its automation name.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBlock, object> Styled = new();
    private static readonly object Marker = new();

    /// <summary>
    /// The <see cref="FontFamily"/> for a styled run that names one, as a <see cref="string"/>.
    /// By default the font is looked up by that name.
    /// </summary>
    public static Func<string, FontFamily> ResolveFont { get; set; } = name => new FontFamily(name);

    public static TextBlock SetStyled(this TextBlock block, string? template,
        IReadOnlyDictionary<string, string>? tokens = null)
    {
        // Without tokens the template is only parsed; with them, the tokens are filled in as well.
        IReadOnlyList<StyledRun> runs = tokens is null
            ? StyledText.Parse(template)
            : StyledText.Resolve(template, tokens);

        // Plain text stays plain. Only when the author has styled something do the
        // inlines come into play.
        if (runs.All(r => !r.Bold && r.Color is null && r.Size == 100
            && r.Font is null))
        {
            // Clears the name only if it was set here, so a name given to a plain block elsewhere
            // is left alone.
            if (Styled.Remove(block))
                block.ClearValue(System.Windows.Automation.AutomationProperties.NameProperty);
            // Setting Text replaces any inlines left from an earlier styled call.
            block.Text = string.Concat(runs.Select(r => r.Text));
            return block;
        }

        // A styled block is built from inlines, and its NAME is the plain wording, for an
        // assistive technology's tree, where a reader needs the words and does not come
        // through the inlines. The marker records that the name was set here, so that it is
        // cleared again once the text turns plain.
        Styled.AddOrUpdate(block, Marker);
        System.Windows.Automation.AutomationProperties.SetName(block,
            string.Concat(runs.Select(r => r.Text)));
        // Cleared first, so a rebuild replaces the runs instead of adding to them.
        block.Inlines.Clear();
        foreach (StyledRun styled in runs)
        {
            var run = new Run(styled.Text);
            if (styled.Bold)
                run.FontWeight = FontWeights.Bold;
            if (styled.Color is { } color
                && ColorConverter.ConvertFromString(color) is Color parsed)
                run.Foreground = new SolidColorBrush(parsed);
            if (styled.Font is { } font)
                run.FontFamily = ResolveFont(font);
            // How big, as a share of the block's own size, bound to it so that a styled
            // size follows the block as it is resized.
            if (styled.Size != 100)
                run.SetBinding(Run.FontSizeProperty, new Binding("FontSize")
                {
                    Source = block,
                    Converter = Scale.Instance,
                    ConverterParameter = styled.Size / 100d,
                });
            block.Inlines.Add(run);
        }
        return block;
    }

    /// <summary>A size, from the block's, by the run's share of it.</summary>
    private sealed class Scale : System.Windows.Data.IValueConverter
    {
        public static readonly Scale Instance = new();

        /// <summary>
        /// The block's size times the run's share, never under 1: a share of 1.5 on a block of 40
        /// gives 60. A value that is not a double passes through unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
            => value is double size && parameter is double factor
                ? Math.Max(1, size * factor)
                : value;

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
    }
}
