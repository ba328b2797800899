using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace GalnoRel.App.Studio
{
    /// <summary>
    /// A visual inside a flat, borderless button, so an icon keeps the look of the chrome and a
    /// plain word keeps its tone, while the hit area grows to the whole button.
    /// </summary>
    public static class FlatButton
    {
        public static Button Wrap(FrameworkElement visual, Action click, string name = null)
        {
            // Looked up once, unlike a resource reference, and throws if Button.Flat is missing.
            var button = new Button
            {
                Style = (Style)Application.Current.FindResource("Button.Flat"),
                Content = visual,
                Focusable = true,
            };
            // An icon gives screen readers no text. A blank name leaves it unset.
            if (!string.IsNullOrWhiteSpace(name))
                AutomationProperties.SetName(button, name);
            button.Click += (_, _) => click();
            return button;
        }
    }
}
