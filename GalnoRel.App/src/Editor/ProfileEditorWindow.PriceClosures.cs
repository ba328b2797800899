/*
 * Builds the editor for one price rule and keeps its preview line current. The preview shows what
 * the rule would charge for each value a guest could have saved, and the body below it changes
 * with the chosen mode: a note, a per-unit price box or a list of price rows. Every handler works
 * the same way. It changes the shared PriceRule in place, calls MarkEdited, and then refreshes the
 * preview through Describe. Handlers that add or remove controls (a mode switch, adding or
 * removing rows) rebuild those controls before the preview is refreshed. UnitPriceEditor,
 * PriceListEditor and PriceRowEditor only hold the controls and references their handlers need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor
{
    public partial class ProfileEditorWindow : Window, IColorPickerHost
    {
        private sealed partial class wh
        {
            /// <summary>
            /// The checks run in a fixed order, and the first one that fails sets the message and
            /// returns: no name picked, nothing saves the value, a value guests type themselves, no
            /// known values, and then the priced examples.
            /// </summary>
            internal void Describe()
            {
                string name = SessionValueCatalog.CleanName(rule.ValueName);
                SessionValueInfo info = etc();
                // Gray is set again on every call because earlier calls may have left the danger
                // brush, and the early returns rely on this default.
                preview.Foreground = Brushes.Gray;
                if (name.Length == 0)
                {
                    preview.Text = "Pick the value this price comes from.";
                    return;
                }
                if (info == null)
                {
                    // The triple braces print a literal brace pair around the name, so the name
                    // size appears as {size}.
                    preview.Text = $"Nothing saves {{{name}}} yet, so the booth refuses to charge. Give the buttons before this screen a \"Save a value\" named {name}.";
                    preview.Foreground = (Brush)ThemeResources.Res(etb, "Brush.Danger");
                    return;
                }
                if (!info.CanPrice)
                {
                    preview.Text = "Guests type {" + name + "} themselves, so the booth will not price from it. Save it with a button, a number picker or a choice question.";
                    preview.Foreground = (Brush)ThemeResources.Res(etb, "Brush.Danger");
                    return;
                }
                if (info.KnownValues.Count == 0)
                {
                    preview.Text = $"{{{name}}} is saved by {string.Join("; ", info.SetBy)}.";
                    return;
                }

                // Only the first 12 known values are listed. Each one is priced by calling Resolve
                // with a lookup that returns that value for any name it is asked for.
                List<string> examples = info.KnownValues.Take(12).Select(value =>
                {
                    decimal? amount = PriceRules.Resolve(rule, _ => value).Amount;
                    if (!amount.HasValue)
                    {
                        return value + " → can't charge";
                    }
                    return value + " → $" + SessionValueNumbers.Money(amount.Value);
                }).ToList();
                // All known values are checked here, not just the 12 listed, so the warning can
                // appear even when every listed example shows a price.
                bool uncharged = info.KnownValues.Any(value => !PriceRules.Resolve(rule, _ => value).Amount.HasValue);

                preview.Text = string.Join("  ·  ", examples) + (uncharged ? ". A guest who picks a value the booth cannot charge is not asked for money. Fix it before the event." : ".");
                if (uncharged)
                {
                    preview.Foreground = (Brush)ThemeResources.Res(etb, "Brush.Danger");
                }
            }

            /// <summary>
            /// The cleaned stored name is compared with the new name, so picking the current value
            /// again neither marks the profile edited nor overwrites the stored spelling.
            /// </summary>
            internal void SetValueName(string name)
            {
                if (SessionValueCatalog.CleanName(rule.ValueName) == name)
                {
                    return;
                }
                rule.ValueName = name;
                etb.MarkEdited();
                Describe();
            }

            internal bool IsCurrentMode(ComboBoxItem item)
            {
                // The static Equals compares the boxed PriceMode tag by value and returns false
                // when the item has no tag.
                return Equals(item.Tag, rule.Mode);
            }

            internal void RenderMode()
            {
                // The body is cleared first because this method runs again on every mode change.
                modeBody.Children.Clear();
                switch (rule.Mode)
                {
                    case PriceMode.ValueIsPrice:
                        modeBody.Children.Add(Note("The value is the price: a button that saved price = 8.00 is charged $8.00."));
                        return;
                    case PriceMode.PerUnit:
                        var unitEditor = new UnitPriceEditor { owner = this };
                        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                        line.Children.Add(new TextBlock { Text = "$  ", VerticalAlignment = VerticalAlignment.Center });
                        // A unit price of zero shows an empty box rather than a formatted zero.
                        unitEditor.unit = new TextBox { Text = rule.UnitPrice > 0m ? SessionValueNumbers.Money(rule.UnitPrice) : "", Width = 100 };
                        AutomationProperties.SetName(unitEditor.unit, "Price for each one");
                        line.Children.Add(unitEditor.unit);
                        line.Children.Add(new TextBlock { Text = "  for each one", VerticalAlignment = VerticalAlignment.Center });
                        modeBody.Children.Add(line);
                        // The handler is attached after Text is set, so filling in the starting
                        // value does not mark the profile edited.
                        unitEditor.unit.TextChanged += unitEditor.OnUnitChanged;
                        return;
                    case PriceMode.PriceList:
                        // Describe is passed along so that edits to the price list can refresh
                        // this rule's preview.
                        etb.RenderPriceList(modeBody, rule, etc, Describe);
                        return;
                    default:
                        // Any mode not handled above lands here, and no editor controls are shown.
                        modeBody.Children.Add(Note("This price was set up by a newer version of GalnoRel. Pick how it should work here."));
                        return;
                }
            }

            internal void OnModeChanged(object sender, SelectionChangedEventArgs e)
            {
                // Returns early when the selected item is not a ComboBoxItem, when its tag is not
                // a PriceMode, or when the mode is unchanged, so selecting the current mode
                // changes nothing.
                if (!((mode.SelectedItem as ComboBoxItem)?.Tag is PriceMode picked) || picked == rule.Mode)
                {
                    return;
                }
                rule.Mode = picked;
                // Rows are seeded only when the list is empty, one blank-priced row per known
                // value. Rows that already exist are kept when switching back to this mode.
                if (picked == PriceMode.PriceList && rule.Rows.Count == 0)
                {
                    SessionValueInfo info = etc();
                    if (info != null)
                    {
                        rule.Rows.AddRange(info.KnownValues.Select(v => new PriceRow { Value = v }));
                    }
                }
                etb.MarkEdited();
                RenderMode();
                Describe();
            }
        }

        private sealed class UnitPriceEditor
        {
            public TextBox unit;
            public wh owner;

            internal void OnUnitChanged(object sender, TextChangedEventArgs e)
            {
                // Text that does not parse, or a negative amount, stores 0: both "abc" and "-3"
                // give 0. The box still shows what was typed.
                owner.rule.UnitPrice = SessionValueNumbers.TryParse(unit.Text, out decimal amount) && amount >= 0m ? amount : 0m;
                owner.etb.MarkEdited();
                owner.Describe();
            }
        }

        private sealed class PriceListEditor
        {
            public StackPanel rows;
            public PriceRule rule;
            public ProfileEditorWindow window;
            public Action describe;
            public Func<SessionValueInfo> known;

            internal void RenderRows()
            {
                // All row controls are rebuilt from rule.Rows each time, so the grids always
                // follow the list's current order and contents.
                rows.Children.Clear();
                foreach (PriceRow row in rule.Rows)
                {
                    var rowEditor = new PriceRowEditor { list = this };
                    var grid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                    // The four columns are the value (star), the " costs $ " label (auto), the
                    // price (star) and the remove button (auto).
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 48 });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 56 });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // The value box sits in column 0, the grid's default, so it needs no SetColumn
                    // call.
                    rowEditor.valueBox = new TextBox { Text = row.Value };
                    AutomationProperties.SetName(rowEditor.valueBox, "Price list value");
                    var costs = new TextBlock { Text = " costs $ ", VerticalAlignment = VerticalAlignment.Center };
                    // As with the unit price, a price of zero shows an empty box.
                    rowEditor.priceBox = new TextBox { Text = row.Price > 0m ? SessionValueNumbers.Money(row.Price) : "" };
                    AutomationProperties.SetName(rowEditor.priceBox, "Price list price");
                    var remove = new Button
                    {
                        Content = "✕",
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(6, 0, 0, 0),
                        ToolTip = "Remove this row",
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    AutomationProperties.SetName(remove, "Remove this row");

                    Grid.SetColumn(costs, 1);
                    Grid.SetColumn(rowEditor.priceBox, 2);
                    Grid.SetColumn(remove, 3);
                    grid.Children.Add(rowEditor.valueBox);
                    grid.Children.Add(costs);
                    grid.Children.Add(rowEditor.priceBox);
                    grid.Children.Add(remove);
                    rows.Children.Add(grid);

                    // Handlers are attached after the boxes are filled, so building the rows never
                    // writes back into the model.
                    rowEditor.row = row;
                    rowEditor.valueBox.TextChanged += rowEditor.OnValueChanged;
                    rowEditor.priceBox.TextChanged += rowEditor.OnPriceChanged;
                    remove.Click += rowEditor.OnRemove;
                }
                // This placeholder is shown only when the list has no rows.
                if (rule.Rows.Count == 0)
                {
                    rows.Children.Add(Note("No prices yet. Add a row for each value a button saves."));
                }
            }

            internal void OnAddRow(object sender, RoutedEventArgs e)
            {
                // The new row is blank. It gets a value and a price only through its text boxes
                // after the rows are rendered again.
                rule.Rows.Add(new PriceRow());
                window.MarkEdited();
                RenderRows();
                describe();
            }

            internal void OnAddKnownValues(object sender, RoutedEventArgs e)
            {
                // A null result from known() is treated as having no known values. FindRow decides
                // which values already have a row.
                List<string> missing = (known()?.KnownValues ?? Array.Empty<string>()).Where(HasNoRow).ToList();
                if (missing.Count == 0)
                {
                    // When every known value already has a row, only a status message is shown and
                    // nothing is marked edited.
                    window.StatusText.Text = "Every value the buttons save already has a row.";
                    return;
                }
                rule.Rows.AddRange(missing.Select(v => new PriceRow { Value = v }));
                window.MarkEdited();
                RenderRows();
                describe();
            }

            internal bool HasNoRow(string value)
            {
                return PriceRules.FindRow(rule.Rows, value) == null;
            }
        }

        private sealed class PriceRowEditor
        {
            public PriceRow row;
            public TextBox valueBox;
            public TextBox priceBox;
            public PriceListEditor list;

            internal void OnValueChanged(object sender, TextChangedEventArgs e)
            {
                // The stored value is trimmed, but the box keeps the untrimmed text.
                row.Value = valueBox.Text.Trim();
                list.window.MarkEdited();
                list.describe();
            }

            internal void OnPriceChanged(object sender, TextChangedEventArgs e)
            {
                // Parsing follows the unit price rule: text that does not parse, or a negative
                // amount, becomes 0.
                row.Price = SessionValueNumbers.TryParse(priceBox.Text, out decimal amount) && amount >= 0m ? amount : 0m;
                list.window.MarkEdited();
                list.describe();
            }

            internal void OnRemove(object sender, RoutedEventArgs e)
            {
                // Removes this exact PriceRow instance, then rebuilds all rows because this row's
                // grid is still on screen.
                list.rule.Rows.Remove(row);
                list.window.MarkEdited();
                list.RenderRows();
                list.describe();
            }
        }
    }
}
