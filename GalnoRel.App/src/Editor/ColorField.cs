using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalnoRel.App.Editor;

/// <summary>
/// A colour setting: a hex box beside a colour swatch that opens the app's
/// picker. A hex that cannot be read is flagged on the box's border and not
/// passed on.
/// </summary>
internal static class ColorField
{
	public static FrameworkElement Create(
		string value,
		Action<string> onChange,
		IEnumerable<string>? presets = null,
		bool allowAlpha = false)
	{
		// A value that cannot be normalised is shown exactly as given, so the user can see and
		// correct it.
		var current = ColorPickerWindow.NormalizeHex(value, allowAlpha) ?? value;
		StackPanel row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		var swatch = new Button
		{
			Width = 40,
			Height = 34,
			Padding = new Thickness(0),
			Margin = new Thickness(0, 0, 8, 0),
			Background = ColorPickerWindow.BrushFrom(current, allowAlpha) ?? Brushes.Transparent,
			BorderBrush = (Brush)System.Windows.Application.Current.FindResource("Brush.BorderStrong"),
			ToolTip = "Pick a color",
			Cursor = Cursors.Hand,
			VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetName(swatch, "Pick a color");
		var hex = new TextBox
		{
			Text = current,
			Width = allowAlpha ? 112 : 96,
			VerticalAlignment = VerticalAlignment.Center
		};
		// Hex is fixed-width data: tabular numerals keep the digits aligned.
		System.Windows.Documents.Typography.SetNumeralAlignment(hex, System.Windows.FontNumeralAlignment.Tabular);
		AutomationProperties.SetName(hex, "Color hex");
		// Set while the code writes into the box itself, so TextChanged does not apply the same
		// colour again.
		var syncing = false;
		hex.TextChanged += delegate
		{
			if (!syncing) Apply(hex.Text);
		};
		swatch.Click += delegate
		{
			var window = Window.GetWindow(row);
			IColorPickerHost? host = window as IColorPickerHost;
			// Used on closing to report whether the colour changed at all, whether through live
			// trials or the final result.
			var before = current;
			ColorPickerWindow picker = new(current, presets, allowAlpha) { Owner = window };
			// Trial colours apply live while the picker is open.
			picker.Changed += colour => Apply(colour, fromBox: false);
			// The host window hears when the picker opens, and on closing
			// whether the colour changed.
			host?.ColorPickerOpening();
			try
			{
				picker.ShowDialog();
				Apply(picker.Result, fromBox: false);
			}
			finally { host?.ColorPickerClosed(!string.Equals(current, before, StringComparison.OrdinalIgnoreCase)); }
		};
		row.Children.Add(swatch);
		row.Children.Add(hex);
		if (allowAlpha)
		{
			row.Children.Add(new TextBlock
			{
				Text = "opacity in the picker",
				FontSize = 10.5,
				Foreground = (Brush)System.Windows.Application.Current.FindResource("Brush.TextMuted"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8, 0, 0, 0)
			});
		}

		void Apply(string colour, bool fromBox = true)
		{
			var brush = ColorPickerWindow.BrushFrom(colour, allowAlpha);
			hex.BorderBrush = (Brush)System.Windows.Application.Current.FindResource(
				brush is null ? "Brush.Danger" : "Brush.BorderStrong");
			// An unreadable hex leaves the current colour, the swatch and the listener untouched;
			// only the border shows the error.
			if (brush is null) return;
			var normalized = ColorPickerWindow.NormalizeHex(colour, allowAlpha)!;
			// A case-only difference is not a change, so repeated trial colours do not call
			// onChange again.
			var changed = !string.Equals(normalized, current, StringComparison.OrdinalIgnoreCase);
			current = normalized;
			swatch.Background = brush;
			if (!fromBox && !string.Equals(hex.Text.Trim(), current, StringComparison.OrdinalIgnoreCase))
			{
				// A colour from the picker is written into the hex box without
				// being applied a second time.
				syncing = true;
				hex.Text = current;
				syncing = false;
			}
			if (changed) onChange(current);
		}

		return row;
	}
}
