/*
 * Builds the editor's preview pictures as WPF element trees: a phone keyboard page and a
 * number-picker popup drawn from a look object, plus the guest microsite settings page with its
 * live preview. Both preview drawers read each colour through BrushFrom, each font through
 * FontOrDefault and any background picture through LoadAssetImage, so a bad or missing profile
 * value falls back to a default instead of throwing. Each size read from a look is floored with
 * Math.Max, so tiny, zero or negative values still give a usable picture. BuildMicrosite adds
 * cards of fields bound to the profile's MicrositeSettings through setter lambdas, then places a
 * preview card beside them and draws it.
 */
namespace GalnoRel.App.Editor
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using GalnoRel.Core;
    using GalnoRel.Core.Models;

    /// <summary>Editing the profile, one category at a time.</summary>
    public partial class SettingsPanel : UserControl
    {
        /// <summary>The keyboard's phone page, for the preview.</summary>
        private FrameworkElement DrawKeyboard(KeyboardLook kb)
        {
            // Keys never shrink below 24 units, so a KeySize of 10 or a negative value still draws
            // 24 by 24 keys; the same keySize drives the overall preview size below.
            int keySize = Math.Max(24, kb.KeySize);
            FontFamily family = FontOrDefault(kb.Font);

            // Local factory shared by the letter rows and the action row, so each key takes the
            // same background, corner, size and text colour from the look.
            Border Key(string label) => new Border
            {
                Background = BrushFrom(kb.KeyBackground, "#FFFFFF"),
                CornerRadius = new CornerRadius(Math.Max(0, kb.KeyCornerRadius)),
                Width = keySize,
                Height = keySize,
                Margin = new Thickness(5),
                Child = new TextBlock
                {
                    Text = label, FontFamily = family,
                    FontSize = label.Length > 1 ? Math.Max(8, kb.KeyFontSize * PhoneZoom) : Math.Max(8, kb.KeyFontSize),
                    Foreground = BrushFrom(kb.KeyTextColor, "#1E2330"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };

            // Width allows ten keys plus fixed room around them, and height five key rows plus
            // room for the prompt and entry box. Example: keySize 60 gives 600 + 180 = 780 wide
            // and 300 + 300 = 600 high.
            Grid preview = new Grid { Width = (keySize * 10) + 100 + 80, Height = (keySize * 5) + 50 + 250 };
            BitmapSource? image = this.LoadAssetImage(kb.BackgroundImage);
            if (image != null)
            {
                // Added first so it sits at the bottom of the Grid's stack; every later child is
                // drawn over it.
                preview.Children.Add(new System.Windows.Controls.Image { Source = image, Stretch = Stretch.UniformToFill });
            }

            // Covers the whole preview on top of the background image, so the image only shows
            // through when this colour's alpha is below full.
            preview.Children.Add(new Border { Background = BrushFrom(kb.PanelBackground, "#EE1E2330") });

            // Centered on the panel; every remaining element is stacked inside it from top to
            // bottom.
            StackPanel phone = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            phone.Children.Add(new TextBlock
            {
                Text = "Where should we send your photos?", FontFamily = family, FontSize = Math.Max(10, kb.PromptFontSize),
                Foreground = BrushFrom(kb.PromptColor, "#FFFFFF"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
            });
            // A sample entry box whose text is 8 units larger than the keys, never below 12.
            phone.Children.Add(new Border
            {
                Background = BrushFrom(kb.EntryBackground, "#FFFFFF"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 16, 20, 16), Margin = new Thickness(0, 0, 0, 24), MinWidth = 500,
                Child = new TextBlock
                {
                    Text = "305 555 01", FontFamily = family, FontSize = Math.Max(12, kb.KeyFontSize + 8),
                    Foreground = BrushFrom(kb.EntryTextColor, "#1E2330"), HorizontalAlignment = HorizontalAlignment.Center,
                },
            });
            // Each string is one keyboard row, and each character becomes one key in it.
            foreach (string row in new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" })
            {
                // Ten columns for every row, so a shorter row keeps the same key width and leaves
                // empty cells at its end instead of stretching its keys.
                UniformGrid band = new UniformGrid { Columns = 10, HorizontalAlignment = HorizontalAlignment.Center };
                foreach (char key in row)
                {
                    band.Children.Add(Key(key.ToString()));
                }

                // Only the two rows shorter than ten get a backspace key: "ASDFGHJKL" becomes 9 +
                // 1 = 10 keys and "ZXCVBNM" 7 + 1 = 8, leaving two empty cells.
                if (row.Length < 10)
                {
                    band.Children.Add(Key("⌫"));
                }

                phone.Children.Add(band);
            }

            // Six columns for the six action keys added below, so they fill one row exactly.
            UniformGrid actions = new UniformGrid { Columns = 6, HorizontalAlignment = HorizontalAlignment.Center };
            actions.Children.Add(Key("@"));
            actions.Children.Add(Key("."));
            // Labels longer than one character, such as this one, take the scaled font size in
            // Key.
            actions.Children.Add(Key("space"));
            actions.Children.Add(Key(".com"));
            actions.Children.Add(Key("Clear"));
            actions.Children.Add(Key("Done"));
            phone.Children.Add(actions);

            // Added last so the phone content sits on top of both the image and the panel colour.
            preview.Children.Add(phone);
            return preview;
        }

        /// <summary>The number picker's phone page, for the preview.</summary>
        private FrameworkElement DrawNumberPicker(NumberPickerLook np)
        {
            FontFamily family = FontOrDefault(np.Font);
            // The card is at least 280 wide, whatever Width the look holds.
            int cardWidth = Math.Max(280, np.Width);

            // Local factory for the minus and plus buttons, each at least 48 by 48, with a fixed
            // 44-point sign.
            Border Step(string sign) => new Border
            {
                Width = Math.Max(48, np.StepSize),
                Height = Math.Max(48, np.StepSize),
                Background = BrushFrom(np.StepBackground, "#FFFFFF"), CornerRadius = new CornerRadius(10),
                Margin = new Thickness(8, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = sign, FontFamily = family, FontSize = 44,
                    Foreground = BrushFrom(np.StepTextColor, "#1E2330"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };

            // At least 900 wide, and wider only when the card needs 160 units of room around it.
            // Example: cardWidth 600 gives 900, and 800 gives 960.
            Grid preview = new Grid { Width = Math.Max(cardWidth + 160, 900), Height = 560 };
            // Full-size scrim behind the popup card, which is added on top of it last.
            preview.Children.Add(new Border { Background = BrushFrom(np.ScrimBackground, "#CC0B0E14") });

            StackPanel card = new StackPanel { Margin = new Thickness(32, 28, 32, 28) };
            card.Children.Add(new TextBlock
            {
                Text = "How many prints?", FontFamily = family, FontSize = Math.Max(10, np.TitleFontSize),
                FontWeight = FontWeights.Bold, Foreground = BrushFrom(np.TitleColor, "#FFFFFF"),
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            });
            card.Children.Add(new TextBlock
            {
                Text = "Each extra copy is $2", FontFamily = family, FontSize = Math.Max(8, np.SubtitleFontSize),
                Foreground = BrushFrom(np.SubtitleColor, "#C7CCDA"), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });
            StackPanel steppers = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 22) };
            // The sign here is a minus character, not a hyphen; the number between the two
            // steppers is a fixed sample.
            steppers.Children.Add(Step("−"));
            steppers.Children.Add(new TextBlock
            {
                Text = "2", FontFamily = family, FontSize = Math.Max(16, np.NumberFontSize), FontWeight = FontWeights.Bold,
                Foreground = BrushFrom(np.NumberColor, "#FFFFFF"), VerticalAlignment = VerticalAlignment.Center, MinWidth = 120, TextAlignment = TextAlignment.Center,
            });
            steppers.Children.Add(Step("+"));
            card.Children.Add(steppers);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(new Border
            {
                Background = BrushFrom(np.ConfirmBackground, "#C4126B"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(36, 16, 36, 16), Margin = new Thickness(0, 0, 16, 0),
                Child = new TextBlock { Text = "Confirm", FontFamily = family, FontSize = Math.Max(10, np.ButtonFontSize), Foreground = BrushFrom(np.ConfirmTextColor, "#FFFFFF") },
            });
            buttons.Children.Add(new Border
            {
                Background = BrushFrom(np.CancelBackground, "#00000000"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(30, 16, 30, 16),
                Child = new TextBlock { Text = "Cancel", FontFamily = family, FontSize = Math.Max(10, np.ButtonFontSize), Foreground = BrushFrom(np.CancelTextColor, "#C7CCDA") },
            });
            card.Children.Add(buttons);

            // Holds the optional background image under the card content, so the picture fills the
            // popup behind the text and buttons.
            Grid popup = new Grid();
            BitmapSource? image = this.LoadAssetImage(np.BackgroundImage);
            if (image != null)
            {
                popup.Children.Add(new System.Windows.Controls.Image { Source = image, Stretch = Stretch.UniformToFill });
            }

            popup.Children.Add(card);
            // The framed popup, centered over the scrim; ClipToBounds keeps the UniformToFill
            // image inside the card's box instead of spilling onto the scrim.
            preview.Children.Add(new Border
            {
                Width = cardWidth, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Background = BrushFrom(np.PanelBackground, "#FF232936"), BorderBrush = BrushFrom(np.BorderColor, "#3A4256"),
                BorderThickness = new Thickness(Math.Max(0, np.BorderThickness)),
                CornerRadius = new CornerRadius(Math.Max(0, np.CornerRadius)),
                ClipToBounds = true, Child = popup,
            });
            return preview;
        }

        /// <summary>A system font by name, falling back to the booth's default rather than throwing.</summary>
        private static FontFamily FontOrDefault(string? font)
        {
            // Null, empty or whitespace names skip construction and go straight to the default
            // family.
            if (string.IsNullOrWhiteSpace(font))
            {
                return new FontFamily("Segoe UI");
            }

            try
            {
                // Any exception from building the family also yields the default, so a bad profile
                // value cannot break the preview.
                return new FontFamily(font);
            }
            catch (Exception)
            {
                return new FontFamily("Segoe UI");
            }
        }

        /// <summary>A color by <c>#AARRGGBB</c>, the fallback when the first will not parse. Transparent only if both do not.</summary>
        private static SolidColorBrush BrushFrom(string? hex, string fallback)
        {
            // Tries the given colour first, then the fallback. Example: hex "blue-ish" with
            // fallback "#FFFFFF" gives the fallback brush; a null hex and an unparseable fallback
            // give Transparent.
            foreach (string? candidate in new[] { hex, fallback })
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    try
                    {
                        SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(candidate));
                        // Freezing makes the brush immutable, letting WPF share it without change
                        // tracking.
                        brush.Freeze();
                        return brush;
                    }
                    catch (Exception)
                    {
                        // Not a colour either: keep going.
                    }
                }
            }

            return Brushes.Transparent;
        }

        /// <summary>An asset beside the profile as a preview picture, decoded small.</summary>
        private BitmapSource? LoadAssetImage(string? relativePath)
        {
            // No path means no picture; callers then simply draw the preview without an image.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            try
            {
                // The stored path is resolved through ProfileLoader against the current profile,
                // and a file that is not there yields null rather than an exception.
                string path = GalnoRel.Core.ProfileLoader.ResolveAsset(this._profile, relativePath);
                if (!System.IO.File.Exists(path))
                {
                    return null;
                }

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the bitmap does not keep the file
                // open afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                // Decodes only 600 pixels wide, with height following the aspect ratio, which
                // keeps large assets cheap for a small preview.
                image.DecodePixelWidth = 600;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                // Any failure while resolving, reading or decoding turns into "no picture",
                // matching the missing-file case.
                return null;
            }
        }

        /// <summary>The guest microsite's settings page, with a live preview beside it.</summary>
        private void BuildMicrosite()
        {
            // Every field below writes back into this same settings object through its lambda.
            MicrositeSettings s = this._profile.Microsite;

            StackPanel choice = AddCard("Guest microsite", "The page a guest opens from their link. Off: guests get the built-in gallery.");
            FieldGrid toggle = AddGrid(choice);
            // Unlike the other fields, this toggle also refreshes the current category after
            // storing the value.
            this.AddCheckField(toggle, "Use my custom microsite", s.UseCustom, value => { s.UseCustom = value; this.RefreshCurrentCategory(); }, "Serves the page you build below. Off: the built-in gallery.");
            Button preview = new Button { Content = "Preview in browser", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            preview.Click += (_, _) =>
            {
                this.PreviewMicrosite();
            };
            choice.Children.Add(preview);
            // The tab name is stored as Title; the hint states that the visible page text comes
            // from the blocks.
            this.AddTextField(toggle, "Browser tab name", s.Title, value => s.Title = value, "The name in the guest's browser tab and when they share the link. The words on the page are the blocks below.");
            AddHint(choice, "Preview in browser opens the same page as the phone on the right, full size.");

            FieldGrid design = AddGrid(AddCard("Theme", "Colors and branding for the page."));
            this.AddColorField(design, "Background", s.BackgroundColor, value => s.BackgroundColor = value);
            this.AddColorField(design, "Card", s.CardColor, value => s.CardColor = value);
            this.AddColorField(design, "Text", s.TextColor, value => s.TextColor = value);
            this.AddColorField(design, "Accent", s.AccentColor, value => s.AccentColor = value, "Buttons and links.");
            this.AddWebPictureField(design, "Logo image URL", s.LogoUrl, value => s.LogoUrl = value, "Shown centered at the top. Upload one (from Media or this PC) or paste a public image link. Leave blank for none.");
            this.AddWebPictureField(design, "Background image URL", s.BackgroundImageUrl, value => s.BackgroundImageUrl = value, "Shown behind the page, covering it. Upload one (from Media or this PC) or paste a public image link. Leave blank for a plain color.");

            StackPanel content = AddCard("Content", "The page, top to bottom. Add headings, text, buttons and links, and choose where the photos sit.");
            // With no blocks, the hint explains where photos go, since no Photos block exists to
            // place them.
            if (s.Blocks.Count == 0)
            {
                AddHint(content, "No blocks yet. Without a Photos block, the photos are shown at the end.");
            }

            // Each block gets its own row, built with its position in the list.
            for (int index = 0; index < s.Blocks.Count; index++)
            {
                this.BuildMicrositeBlockRow(content, s, index);
            }

            // The add-block control comes after every existing row, at the end of the Content
            // card.
            this.BuildAddMicrositeBlock(content, s);

            // Each checkbox below stores straight into the settings without a refresh.
            FieldGrid photos = AddGrid(AddCard("Photos", "Which of the session's pictures appear. Only what Cloud uploads can show."));
            this.AddCheckField(photos, "The photo strip", s.ShowStrip, value => s.ShowStrip = value);
            this.AddCheckField(photos, "The individual photos", s.ShowPhotos, value => s.ShowPhotos = value);
            this.AddCheckField(photos, "The GIF / boomerang", s.ShowAnimation, value => s.ShowAnimation = value);
            this.AddCheckField(photos, "Let guests download", s.AllowDownload, value => s.AllowDownload = value);
            this.AddCheckField(photos, "Show a Share button", s.AllowShare, value => s.AllowShare = value);

            // The same page the guests get, with stand-in photos, so there is no guessing why it looks the way it does.
            this._livePreview = new ContentControl { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // Heading, hint and the live preview host stacked in one card.
            StackPanel previewContent = new StackPanel();
            previewContent.Children.Add(new TextBlock { Text = "On a phone", FontWeight = FontWeights.SemiBold, FontSize = 15 });
            previewContent.Children.Add(new TextBlock { Text = "The real page with stand-in photos. It changes as you type and style.", Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0, 2, 0, 12), TextWrapping = TextWrapping.Wrap });
            previewContent.Children.Add(this._livePreview);
            Border previewCard = new Border { Background = (Brush)ThemeResources.Res(this, "Brush.Card"), BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 16, 20, 16), Child = previewContent };
            // Placed through ShowStickyRight with a width of 340.
            this.ShowStickyRight(previewCard, 340);
            // Draws the preview once for the current settings; HookLivePreview is then handed the
            // same redraw method.
            this.RedrawMicrositePreview();
            this.HookLivePreview(this.RedrawMicrositePreview);
        }
    }
}
