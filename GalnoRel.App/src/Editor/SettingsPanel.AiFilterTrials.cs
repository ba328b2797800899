/*
 * Part of the settings panel that edits AI filters and key bindings. It lays out up to four
 * reference-image slots per filter and runs a one-off trial of a filter on a photo the user picks.
 * It also wires combo boxes and text boxes so edits reach the profile, and adds, moves and removes
 * keybinds on a screen or on the whole profile. Most edits change `_profile` in place, raise
 * `ProfileEdited` unless `_building` is set, and then rebuild the affected UI from the changed
 * data instead of patching it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using GalnoRel.Ai;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using Key = System.Windows.Input.Key;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using Screen = GalnoRel.Core.Models.Screen;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
	// ----------------------------------------------------------- AI filters
	private void FillReferenceImages(AiFilter filter, WrapPanel refs)
	{
		// Rebuilds every cell from `filter.ReferenceImages`. The loop stops after the first empty
		// slot, so the filled slots plus one "Choose…" slot are shown. With two images, slots 0
		// and 1 show "Change…" and "Clear", slot 2 shows "Choose…", and slot 3 is never built.
		refs.Children.Clear();
		for (int i = 0; i < 4; i++)
		{
			// Copy of `i` for the click handlers; the lambdas would otherwise all see the loop
			// variable's final value.
			int slot = i;
			string path = slot < filter.ReferenceImages.Count ? filter.ReferenceImages[slot] : null;
			var preview = new Image { Width = 96, Height = 64, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
			TryShowImage(preview, path);
			var choose = new Button
			{
				Content = path == null ? "Choose…" : "Change…",
				Padding = new Thickness(8, 3, 8, 3),
				Margin = new Thickness(0, 4, 4, 0)
			};
			choose.Click += (_, _) =>
			{
				string picked = MediaPicker.Pick(Window.GetWindow(this), _profile, _profileDirectory, $"Reference {slot + 1}", "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*");
				if (picked == null)
				{
					return;
				}
				try
				{
					string copied = ProfileAssets.CopyInto(_profileDirectory, "assets", picked);
					// The only empty slot shown is at index `Count`, so a new pick in an empty
					// slot is always appended and never leaves a gap.
					if (slot < filter.ReferenceImages.Count)
					{
						filter.ReferenceImages[slot] = copied;
					}
					else
					{
						filter.ReferenceImages.Add(copied);
					}
					ProfileEdited?.Invoke(this, EventArgs.Empty);
					// Rebuilding redraws the labels and extends the row with the next empty slot.
					FillReferenceImages(filter, refs);
				}
				catch (Exception ex)
				{
					SetStatus("Could not copy the picture: " + ex.Message);
				}
			};
			var cell = new StackPanel { Width = 110, Margin = new Thickness(0, 0, 10, 6) };
			cell.Children.Add(new TextBlock { Text = "Reference " + (slot + 1), Style = (Style)ThemeResources.Res(this, "Text.FieldLabel") });
			cell.Children.Add(preview);
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { choose } };
			if (path != null)
			{
				var clear = new Button
				{
					Content = "Clear",
					Padding = new Thickness(8, 3, 8, 3),
					Margin = new Thickness(0, 4, 0, 0)
				};
				clear.Click += (_, _) =>
				{
					// Later images shift down one index, and the rebuild renumbers them.
					filter.ReferenceImages.RemoveAt(slot);
					ProfileEdited?.Invoke(this, EventArgs.Empty);
					FillReferenceImages(filter, refs);
				};
				buttons.Children.Add(clear);
			}
			cell.Children.Add(buttons);
			refs.Children.Add(cell);
			if (path == null)
			{
				break;
			}
		}
	}

	private async void TryFilter(AiFilter filter, Button tryButton, StackPanel pair, Image before, Image after, TextBlock status)
	{
		// A null transformer means no usable provider, so no photo dialog is shown.
		IAiPhotoTransformer transformer = AiProviders.Create(_profile.Ai, TestingSettings.Load());
		if (transformer == null)
		{
			status.Text = "No AI key under AI Setup. Or turn on the pretend AI under Testing.";
			status.Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText");
			return;
		}
		var dialog = new OpenFileDialog
		{
			Title = "Choose a photo to try the filter on",
			Filter = "Photos|*.jpg;*.jpeg;*.png|All files|*.*"
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		byte[] photo;
		try
		{
			photo = File.ReadAllBytes(dialog.FileName);
		}
		catch (Exception ex)
		{
			status.Text = "Could not read that file: " + ex.Message;
			status.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger");
			return;
		}
		// The before image is set and the after image cleared before the call, so an earlier
		// result is not shown next to the new photo.
		before.Source = LoadThumb(photo);
		after.Source = null;
		pair.Visibility = Visibility.Visible;
		// Disabled while the request runs so only one trial is in flight. It is re-enabled after
		// the call on every path, including timeout and exception.
		tryButton.IsEnabled = false;
		status.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary");
		status.Text = "Sending to " + AiServices.Resolve(_profile.Ai).Name + "...";
		var tokens = TextTokens.Sample(_profile, DateTime.Now, null, PluginGates.JalleDor);
		string fieldId = filter.GuestPromptFieldId;
		// The guest prompt field gets an empty value so the trial prompt can still be built when
		// the sample tokens have no entry for it.
		if (!string.IsNullOrEmpty(fieldId) && !tokens.ContainsKey(fieldId))
		{
			tokens[fieldId] = "";
		}
		// Stored paths are relative to the profile folder. Missing files are skipped without a
		// message, so the request may carry fewer references than the filter lists.
		List<byte[]> references = filter.ReferenceImages
			.Select(reference => Path.Combine(_profileDirectory, reference))
			.Where(File.Exists)
			.Select(File.ReadAllBytes)
			.ToList();
		var request = new AiRequest(filter.BuildPrompt(tokens, _profile.Ai.KeepFacesClause), AiServices.ModelFor(_profile.Ai, filter), references);
		DateTime started = DateTime.UtcNow;
		AiResult result;
		try
		{
			// The timeout is at least 10 seconds. A `TimeoutSeconds` of 5 or 0 gives 10 s, and 45
			// gives 45 s.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(10, _profile.Ai.TimeoutSeconds)));
			result = await transformer.TransformAsync(photo, request, timeout.Token);
		}
		catch (OperationCanceledException)
		{
			result = AiResult.Failed("No answer within the time limit", DateTime.UtcNow - started);
		}
		catch (Exception ex)
		{
			result = AiResult.Failed(ex.Message, DateTime.UtcNow - started);
		}
		tryButton.IsEnabled = true;
		double seconds = (DateTime.UtcNow - started).TotalSeconds;
		// A `Done` outcome with no JPEG goes to the else branch and shows "Failed: " with the
		// reason, or "no reason given".
		if (result.Outcome == AiOutcome.Done && result.Jpeg != null)
		{
			after.Source = LoadThumb(result.Jpeg);
			// The `0.#` format keeps at most one decimal, so 12.34 s shows as "12.3" and 12.0 s as
			// "12".
			status.Text = $"Done in {seconds:0.#} s. Right-click the result to save it.";
			status.Foreground = (Brush)ThemeResources.Res(this, "Brush.Accent");
			var menu = new ContextMenu();
			var save = new MenuItem { Header = "Save this result..." };
			// The bytes are captured here so the menu saves this result even after later trials.
			byte[] bytes = result.Jpeg;
			save.Click += (_, _) =>
			{
				var saveDialog = new SaveFileDialog
				{
					Filter = "JPEG|*.jpg",
					FileName = filter.Id + "-sample.jpg"
				};
				if (saveDialog.ShowDialog() == true)
				{
					File.WriteAllBytes(saveDialog.FileName, bytes);
				}
			};
			menu.Items.Add(save);
			after.ContextMenu = menu;
			// A usage-file error is ignored so it cannot replace the success status already shown.
			try
			{
				var usage = AiUsage.Load();
				usage.Record(null, DateTime.Now, result.Elapsed, AiServices.EstimatedCostPerPhoto(_profile.Ai, filter), false);
				usage.SaveQuietly();
			}
			catch (Exception)
			{
			}
		}
		else
		{
			bool refused = result.Outcome == AiOutcome.Refused;
			status.Text = (refused ? "Refused: " : "Failed: ") + (result.Reason ?? "no reason given");
			status.Foreground = (Brush)ThemeResources.Res(this, refused ? "Brush.WarningText" : "Brush.Danger");
		}
	}

	private static void HookAiFieldCombo(AiSettings ai, AiField field, ComboBox combo)
	{
		// Both the selected item's tag and typed text are stored trimmed, under `field.Key`.
		Action<string> onChange = value => ai.Settings[field.Key] = value.Trim();
		combo.SelectionChanged += (_, _) =>
		{
			// An item whose tag is not a string stores nothing.
			if ((combo.SelectedItem as ComboBoxItem)?.Tag is string picked)
			{
				onChange(picked);
			}
		};
		// Typed text is stored unless it equals the selected item's shown text, whose tag the
		// selection handler has already stored.
		combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
		{
			if (combo.SelectedItem == null
				|| !string.Equals(combo.Text, (combo.SelectedItem as ComboBoxItem)?.Content?.ToString(), StringComparison.Ordinal))
			{
				onChange(combo.Text);
			}
		}));
	}

	private void CommitOnLeave(UIElement box, Func<bool> takeChanged, Action onCommit)
	{
		// `takeChanged` runs before `_building` is checked, so it is called even while the page is
		// being built.
		void Commit()
		{
			if (!takeChanged() || _building)
			{
				return;
			}
			// The commit is queued on the dispatcher. If the page is rebuilt before it runs,
			// `_pageGeneration` has changed and the commit is dropped rather than applied to the
			// new page.
			int generation = _pageGeneration;
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
				if (generation == _pageGeneration)
				{
					onCommit();
				}
			}));
		}
		box.LostKeyboardFocus += (_, _) => Commit();
		box.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				Commit();
			}
		};
	}

	// ----------------------------------------------------------- Keys
	private void AddKeybind(ComboBox pick)
	{
		void Edited()
		{
			if (!_building)
			{
				ProfileEdited?.Invoke(this, EventArgs.Empty);
			}
		}
		// An item with no `Screen` tag stands for all screens, and the keybind goes into the
		// profile-wide list.
		var screen = (pick.SelectedItem as ComboBoxItem)?.Tag as Screen;
		if (screen == null)
		{
			_profile.Keybinds.Add(new Keybind());
		}
		else
		{
			// The new keybind points at the screen's first visible hotspot, or at none if every
			// hotspot is hidden.
			screen.Keybinds.Add(new Keybind { HotspotId = screen.Hotspots.FirstOrDefault(h => !h.Hidden)?.Id });
		}
		Edited();
		RefreshCurrentCategory();
		SetStatus("Key added to " + (screen == null ? "every screen" : ScreenTitle(screen)) + ". Click its box and press the key.");
	}

	/// <summary>
	/// A null screen means the profile-wide keybind list.
	/// </summary>
	private List<Keybind> KeybindsOf(Screen screen) => screen?.Keybinds ?? _profile.Keybinds;

	private void RemoveKeybind(Screen screen, Keybind bind, Action edited)
	{
		KeybindsOf(screen).Remove(bind);
		edited();
		RefreshCurrentCategory();
	}

	private void MoveKeybind(Screen screen, Keybind bind, Action edited, ComboBox worksOn)
	{
		// Selection changes raised while the page is being built are ignored.
		if (_building || worksOn.SelectedItem is not ComboBoxItem item)
		{
			return;
		}
		var target = item.Tag as Screen;
		if (target == screen)
		{
			return;
		}
		// A hotspot id only makes sense on its own screen. The hotspot's actions are cloned into
		// the keybind so it keeps its behaviour after the move. If the hotspot is not found, the
		// actions stay unchanged but the id is still cleared.
		if (!string.IsNullOrWhiteSpace(bind.HotspotId))
		{
			var hotspot = screen?.Hotspots.FirstOrDefault(h => h.Id == bind.HotspotId);
			if (hotspot != null)
			{
				bind.Actions = hotspot.Actions.Select(action => action.Clone()).ToList();
			}
		}
		bind.HotspotId = null;
		KeybindsOf(screen).Remove(bind);
		KeybindsOf(target).Add(bind);
		edited();
		RefreshCurrentCategory();
	}

	private void KeybindEdited(Action edited)
	{
		edited();
		RefreshCurrentCategory();
	}

	private static bool KeyUsedOn(Screen screen, Keybind bind)
	{
		return screen.Keybinds.Any(other => Keybind.Matches(other.Key, bind.Key));
	}
}
