using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Ios;
using GalnoRel.Core.Models;
using GalnoRel.Delivery.S3;

namespace GalnoRel.App.Studio;

/// <summary>
/// The iOS booth's home screen, in two tabs:
///   Publish: sends the booth to your cloud storage as a new version. Devices set to update
///            automatically load that version between guests.
///   Devices: the account, every iPad and iPhone signed in to it, and which booth each one runs.
/// All of the talking happens behind the <see cref="IosService"/> seam.
/// </summary>
public sealed class IosDevicesControl : UserControl
{
	private readonly Profile _profile;
	private readonly string _profileDirectory;
	private readonly Func<bool> _save;
	private readonly Func<ICloudStorage?>? _storage;
	private readonly IosService _service = new();
	private readonly StackPanel _page = new() { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
	private string _tab = "Publish";

	public IosDevicesControl(Profile profile, string profileDirectory, Func<bool> save,
		Func<ICloudStorage?>? storage = null)
	{
		_profile = profile;
		_profileDirectory = profileDirectory;
		_save = save;
		_storage = storage;
		Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _page };
	}

	/// <summary>Shows the Publish or Devices sub-tab's content.</summary>
	public void ShowTab(string tab)
	{
		// A null tab and anything other than "Devices" show Publish.
		_tab = tab ?? "Publish";
		// Cleared first so switching tabs replaces the page rather than appending to it.
		_page.Children.Clear();
		if (_tab == "Devices") BuildDevices();
		else BuildPublish();
	}

	// ----- Publish -----

	private void BuildPublish()
	{
		var card = Card("Publish",
			"Sends this booth to your cloud storage as a new version. Paired iPads and iPhones set to Auto-update load it between guests; ones set to Ask first show Update available.");

		// With no bucket connection or public address, the card holds only the notice, and no
		// publish button or version list is shown.
		var blocker = Missing();
		if (blocker != null)
		{
			card.Children.Add(Notice(blocker));
			return;
		}

		// Issues the operator has acknowledged do not block publishing.
		var issues = PluginGates.Issues(_profile)
			.Where(i => i.Level == StudioIssueLevel.Serious && !_profile.AcknowledgedIssues.Contains(i.Key))
			.ToList();
		if (issues.Count > 0)
		{
			card.Children.Add(Notice("Fix these first. The booth would go wrong on the device: " +
				string.Join("; ", issues.Select(i => i.Headline)) + "."));
		}

		card.Children.Add(Label("What changed (shown on the device and in the list below)"));
		var notes = new TextBox { MinHeight = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 300 };
		card.Children.Add(notes);

		var publish = Button("Publish to " + _profile.Cloud.Bucket, primary: true);
		publish.IsEnabled = issues.Count == 0;
		var status = Hint("");

		publish.Click += async (_, _) =>
		{
			publish.IsEnabled = false;
			status.Text = "Saving, packing and uploading…";
			try
			{
				var version = await PublishAndRegisterAsync(notes.Text);
				status.Text = $"Published version {version.Version} ({Size(version.Size)})." +
					(VertexAccountSettings.Load().SignedIn
						? " Signed-in devices can pick it now."
						: " Sign in on the Devices tab so your devices can see it.");
				notes.Text = "";
				// The list is re-read from the bucket so the new version appears as the devices
				// would see it.
				await ShowVersionsAsync();
			}
			catch (Exception ex)
			{
				App.LogHandled(ex, "iOS publish");
				status.Text = "Couldn't publish: " + ex.Message;
			}
			finally
			{
				publish.IsEnabled = true;
			}
		};

		card.Children.Add(publish);
		card.Children.Add(status);

		// Version history below, read from the bucket itself so it reflects what the devices read.
		_ = ShowVersionsAsync();
	}

	private Border? _versionsCard;

	private async Task ShowVersionsAsync()
	{
		// Every publish and roll back calls this again. Without the removal, each call would leave
		// another Versions card on the page.
		if (_versionsCard != null) _page.Children.Remove(_versionsCard);
		var card = Card("Versions",
			"Newest first. Roll back makes an old version the newest again; devices follow their update setting.");
		// Card returns the inner panel, so the Border added to the page is its parent. It is kept
		// so the next refresh can remove this card instead of adding a second one.
		_versionsCard = (Border)card.Parent;
		var list = new StackPanel();
		card.Children.Add(list);
		list.Children.Add(Hint("Loading…"));

		try
		{
			var versions = await IosPublisher.VersionsAsync(Storage(), _profile.Id);
			list.Children.Clear();
			if (versions.Count == 0) list.Children.Add(Hint("Nothing published yet."));
			// Zero only when nothing is published, and then the loop draws no rows.
			var latest = versions.Count == 0 ? 0 : versions.Max(v => v.Version);

			foreach (var version in versions.OrderByDescending(v => v.Version))
			{
				var row = Row();
				row.Children.Add(new TextBlock
				{
					Text = $"v{version.Version}",
					FontWeight = FontWeights.SemiBold,
					Width = 54,
					VerticalAlignment = VerticalAlignment.Center
				});
				var detail = new StackPanel { Width = 520 };
				detail.Children.Add(new TextBlock
				{
					Text = version.Notes.Length == 0 ? "No notes" : version.Notes,
					TextWrapping = TextWrapping.Wrap
				});
				detail.Children.Add(Hint(
					$"{version.PublishedUtc.ToLocalTime():MMM d, h:mm tt} · {Size(version.Size)}"));
				row.Children.Add(detail);

				// The newest version gets no roll back button.
				if (version.Version == latest)
				{
					row.Children.Add(Hint("Newest"));
				}
				else
				{
					var back = Button("Roll back");
					// The row's version is captured so each button rolls back to its own version.
					var target = version.Version;
					back.Click += async (_, _) =>
					{
						back.IsEnabled = false;
						try
						{
							var made = await IosPublisher.RollBackAsync(Storage(), _profile.Id, target);
							// The rolled-back version is the new newest, so the account has to learn
							// of it too or the devices keep seeing the old one.
							if (_profile.IosPublish.PackageKey.Length > 0)
								await RegisterAsync(Convert.FromBase64String(_profile.IosPublish.PackageKey), made.Version);
							await ShowVersionsAsync();
							// On success the refresh replaces this row, so the button is never
							// re-enabled here.
							SetStatus($"Version {target} is published again as version {made.Version}.");
						}
						catch (Exception ex)
						{
							// Re-enabled only on failure, so the operator can retry.
							back.IsEnabled = true;
							SetStatus("Couldn't roll back: " + ex.Message);
						}
					};
					row.Children.Add(back);
				}

				list.Children.Add(row);
			}
		}
		catch (Exception ex)
		{
			list.Children.Clear();
			list.Children.Add(Hint("Couldn't read the versions from your cloud storage: " + ex.Message));
		}
	}

	/// <summary>
	/// Packs the booth into the bucket, then tells the account about the new newest version.
	/// Registering is what turns the booth on for devices — the pack is just a file until then.
	/// </summary>
	private async Task<IosVersion> PublishAndRegisterAsync(string notes)
	{
		// The key goes on the profile BEFORE the save and the pack, so the envelope and what
		// the account registers are guaranteed to hold the same one.
		var (packageKey, _) = IosPublisher.EnsurePackageKey(_profile);
		// The pack reads the saved profile from the profile directory, so a failed save must stop
		// the publish. Otherwise the upload would carry the previous state.
		if (!_save()) throw new InvalidOperationException("The booth wasn't saved, so nothing was published.");

		var version = await IosPublisher.PublishAsync(_profileDirectory, Storage(), notes);
		// Registering comes only after the upload succeeds. If it throws, the pack is already in
		// the bucket, and ShowBooth registers the newest version later when the Devices tab loads
		// signed in and the stored key belongs to this profile.
		await RegisterAsync(packageKey, version.Version);
		return version;
	}

	private async Task RegisterAsync(byte[] packageKey, int version)
	{
		var account = VertexAccountSettings.Load();
		// Signed out, the pack in the bucket is all there is to do; the devices will pick it up
		// once this machine is signed in. Not an error.
		if (!account.SignedIn) return;

		await _service.RegisterAsync(account.Session, _profile, packageKey, version);
	}

	// ----- Devices -----

	private void BuildDevices()
	{
		var account = VertexAccountSettings.Load();

		var accountCard = Card("Your Vertex account",
			"Sign in to publish booths to your devices. On the iPad or iPhone, sign in to Vertex Photo Booth with the same email and password.");
		var accountBody = new StackPanel();
		accountCard.Children.Add(accountBody);

		var boothCard = Card(_profile.Name + " on your devices",
			"Devices only see a booth once it is published to your cloud storage.");
		// Its own child panel: rebuilt on its own, so the account card is never touched by a refresh.
		var boothBody = new StackPanel();
		boothCard.Children.Add(boothBody);

		var devicesCard = Card("Your devices",
			"Every iPad and iPhone signed in to your account, and the booth each one runs. Signing one out frees its license.");
		var list = new StackPanel();
		devicesCard.Children.Add(list);

		if (!account.SignedIn)
		{
			BuildSignIn(accountBody, account.Email);
			// The seats panel and the license box only exist for a signed-in account.
			list.Children.Add(Hint("Sign in above to see your devices."));
			// Show what this booth would publish even signed out, so it can be checked first.
			_ = ShowBooth(boothBody, null);
			return;
		}

		var seats = Hint("Checking your account…");
		accountBody.Children.Add(Row(new TextBlock
		{
			Text = account.Email,
			FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 12, 0)
		},
			SignOutButton()));
		accountBody.Children.Add(seats);

		// The licenses under this account, each with its own device count, so an operator can
		// tell their licenses apart at a glance.
		var licenses = new StackPanel();
		accountBody.Children.Add(licenses);

		// The license box: adding a key here is the same as adding it on the account page, just
		// without leaving the app for it.
		var keyBox = new TextBox { Width = 320, VerticalAlignment = VerticalAlignment.Center };
		var add = Button("Add to my account");
		add.Margin = new Thickness(8, 0, 0, 0);
		var addStatus = Hint("");
		accountBody.Children.Add(Label("Add a device license key (from your purchase email)"));
		accountBody.Children.Add(Row(keyBox, add));
		accountBody.Children.Add(addStatus);

		add.Click += async (_, _) =>
		{
			add.IsEnabled = false;
			try
			{
				// The key is trimmed so spaces pasted from an email don't reach the server.
				await _service.AttachAsync(account.Session, keyBox.Text.Trim());
				keyBox.Text = "";
				addStatus.Text = "Added.";
				await Refresh();
			}
			catch (Exception ex)
			{
				// Service errors carry a message meant for the operator and are shown as they are.
				// Anything else gets a prefix.
				addStatus.Text = ex is IosServiceException
					? ex.Message
					: "Couldn't add it: " + ex.Message;
			}
			finally
			{
				add.IsEnabled = true;
			}
		};

		// Not awaited. Refresh catches its own errors and writes them to the seats line.
		_ = Refresh();

		// One refresh for the whole page: seats, licenses, the devices themselves and the booth.
		async Task Refresh()
		{
			try
			{
				var info = await _service.AccountAsync(account.Session);
				seats.Text = info.Seats == 0
					? "No device licenses on this account yet. Add the key from your purchase email below."
					: $"{info.Used} of {info.Seats} device licenses in use.";

				licenses.Children.Clear();
				foreach (var license in info.Licenses)
					licenses.Children.Add(Hint(
						$"{license.Key} · {license.Seats} device{(license.Seats == 1 ? "" : "s")}" +
						(license.Active
							? license.LicensedUntil is { } until ? $" · until {until.ToLocalTime():MMM d, yyyy}" : ""
							: " · ended")));

				list.Children.Clear();
				if (info.Devices.Count == 0)
					list.Children.Add(Hint("No devices yet. Open Vertex Photo Booth on an iPad or iPhone and sign in."));
				foreach (var device in info.Devices)
					list.Children.Add(DeviceRow(account.Session, device, Refresh));

				await ShowBooth(boothBody, info);
			}
			catch (IosServiceException ex) when (ex.SignedOut)
			{
				account.Session = "";
				account.Save();
				ShowTab("Devices");
			}
			catch (Exception ex)
			{
				seats.Text = ex is IosServiceException
					? ex.Message
					: "Couldn't reach the Vertex server: " + ex.Message;
			}
		}
	}

	/// <summary>
	/// Signs this machine in with email and password. Creating an account happens on the account
	/// page, which gets its own button.
	/// </summary>
	private void BuildSignIn(StackPanel body, string email)
	{
		var mail = new TextBox { Text = email, Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
		var password = new PasswordBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };

		var openPage = Button("Create an account");
		openPage.Click += (_, _) => OpenAccountPage();

		var signIn = Button("Sign in", primary: true);
		var status = Hint("");

		body.Children.Add(Label("Email"));
		body.Children.Add(mail);
		body.Children.Add(Label("Password"));
		body.Children.Add(password);
		body.Children.Add(Row(signIn, openPage));
		body.Children.Add(status);
		body.Children.Add(Hint("No account yet? Create one on the Vertex account page, add your device license key there or here, then sign in."));

		async Task SignInAsync()
		{
			signIn.IsEnabled = false;
			status.Text = "Signing in…";
			try
			{
				var session = await _service.SignInAsync(mail.Text, password.Password);
				new VertexAccountSettings
				{
					// The email is stored normalized, and it fills the sign-in form next time.
					Email = VertexAccountKeys.Normalize(mail.Text),
					Session = session
				}.Save();
				// The rebuild reads the saved session and shows the signed-in page.
				ShowTab("Devices");
			}
			catch (Exception ex)
			{
				status.Text = ex is IosServiceException
					? ex.Message
					: "Couldn't sign in: " + ex.Message;
				// Re-enabled only on failure. On success the rebuild discards this form.
				signIn.IsEnabled = true;
			}
		}
		signIn.Click += async (_, _) => await SignInAsync();
		// Enter in the password box is the same as the button.
		password.KeyDown += async (_, e) =>
		{
			if (e.Key == Key.Enter) await SignInAsync();
		};
	}

	private Button SignOutButton()
	{
		var button = Button("Sign out");
		// Zero margin overrides the helper's default so the button lines up with the email in its
		// row.
		button.Margin = new Thickness(0);
		button.Click += async (_, _) =>
		{
			var account = VertexAccountSettings.Load();
			// The local session is cleared even when the server call fails, so signing out here
			// always works on this machine.
			try { await _service.SignOutAccountAsync(account.Session); } catch (Exception) { /* already gone */ }
			account.Session = "";
			account.Save();
			ShowTab("Devices");
		};
		return button;
	}

	private void OpenAccountPage()
	{
		// UseShellExecute lets the shell open the address in the default browser. Without it,
		// Process.Start would try to run the URL as an executable. If it fails, the address goes
		// to the status bar so it can be opened by hand.
		try { Process.Start(new ProcessStartInfo(_service.AccountPage.ToString()) { UseShellExecute = true }); }
		catch (Exception ex) { SetStatus($"Open {_service.AccountPage} in your browser. ({ex.Message})"); }
	}

	/// <summary>
	/// This booth as the devices see it: its newest published version, or why it can't be
	/// listed yet.
	/// </summary>
	private async Task ShowBooth(StackPanel body, IosAccountInfo? info)
	{
		body.Children.Clear();

		var blocker = Missing();
		if (blocker != null)
		{
			body.Children.Add(Hint(blocker));
			var goCloud = Button("Open Cloud storage", primary: true);
			goCloud.Click += (_, _) =>
			{
				(Window.GetWindow(this) as StudioWindow)?.GoTo("Cloud");
			};
			body.Children.Add(goCloud);
			return;
		}

		IReadOnlyList<IosVersion> versions;
		try { versions = await IosPublisher.VersionsAsync(Storage(), _profile.Id); }
		catch (Exception ex)
		{
			body.Children.Add(Hint("Couldn't read this booth's versions from your cloud storage: " + ex.Message));
			return;
		}

		// With nothing in the bucket, the card offers a first publish with fixed notes.
		if (versions.Count == 0)
		{
			body.Children.Add(Hint("Not published yet, so devices can't see this booth."));
			var publishNow = Button("Publish now", primary: true);
			// Same rule as the Publish tab: unacknowledged blocking issues keep the booth unpublished.
			var blocked = PluginGates.Issues(_profile)
				.Any(i => i.Level == StudioIssueLevel.Serious && !_profile.AcknowledgedIssues.Contains(i.Key));
			publishNow.IsEnabled = !blocked;
			if (blocked) body.Children.Add(Hint("Fix the issues shown on the Publish tab first."));
			publishNow.Click += async (_, _) =>
			{
				publishNow.IsEnabled = false;
				try
				{
					var made = await PublishAndRegisterAsync("First version");
					SetStatus($"Published version {made.Version}. Signed-in devices can pick it now.");
					// Rebuilding the tab replaces this card with the published version.
					ShowTab("Devices");
				}
				catch (Exception ex)
				{
					body.Children.Add(Hint("Couldn't publish: " + ex.Message));
					publishNow.IsEnabled = true;
				}
			};
			body.Children.Add(publishNow);
			return;
		}

		var latest = versions.Max(v => v.Version);

		// The bucket already holds the newest version, so a booth published before the account
		// was signed in (or whose first register lost its call) starts showing once something
		// touches it. Without this, signing in never fixed a booth that was already published.
		if (info != null
			&& !info.Profiles.Any(p => p.ProfileId == _profile.Id && p.Version == latest)
			&& _profile.IosPublish.PackageKey.Length > 0
			&& _profile.IosPublish.KeyForProfileId == _profile.Id)
		{
			try { await RegisterAsync(Convert.FromBase64String(_profile.IosPublish.PackageKey), latest); }
			catch (Exception) { /* best effort */ }
		}

		body.Children.Add(Hint(info == null
			? $"Published, version {latest}. Sign in above so your devices can see it."
			: $"Published, version {latest}. Signed-in devices list it as “{_profile.Name}”. New versions go out from the Publish tab."));
	}

	private UIElement DeviceRow(string session, IosDeviceInfo device, Func<Task> refresh)
	{
		var name = new StackPanel { Width = 380 };
		name.Children.Add(new TextBlock { Text = device.Name, FontWeight = FontWeights.SemiBold });
		name.Children.Add(Hint((device.ProfileName.Length > 0
				? $"Running {device.ProfileName} v{device.RunningVersion}"
				: "No booth picked yet") +
			$" · {device.Model} · app {device.AppVersion} · seen {device.LastSeenAt.ToLocalTime():MMM d, h:mm tt}"));

		var policy = new ComboBox
		{
			Width = 170,
			ItemsSource = new[] { "Update automatically", "Ask before updating" },
			SelectedIndex = device.Policy == "ask" ? 1 : 0,
			Margin = new Thickness(0, 0, 8, 0),
			VerticalAlignment = VerticalAlignment.Center
		};
		// The handler is attached after SelectedIndex is set in the initializer. Showing the
		// device's current policy therefore sends no request.
		policy.SelectionChanged += async (_, _) =>
		{
			try
			{
				await _service.SetPolicyAsync(session, device.DeviceId,
					policy.SelectedIndex == 1 ? "ask" : "auto");
				SetStatus(device.Name + " will " +
					(policy.SelectedIndex == 1 ? "ask before updating" : "update between guests") + ".");
			}
			catch (Exception ex)
			{
				SetStatus("Couldn't change it: " + ex.Message);
			}
		};

		var signOut = Button("Sign out");
		signOut.Click += async (_, _) =>
		{
			// Worth a prompt: this frees the seat and the device falls back to its sign-in screen.
			if (MessageBox.Show(Window.GetWindow(this),
					"Sign " + device.Name + " out? It goes back to its sign-in screen the next time it checks in, and its license is freed.",
					"Sign out", MessageBoxButton.OKCancel, MessageBoxImage.Question)
				!= MessageBoxResult.OK)
				return;
			try
			{
				await _service.RemoveDeviceAsync(session, device.DeviceId);
				await refresh();
			}
			catch (Exception ex)
			{
				SetStatus("Couldn't sign it out: " + ex.Message);
			}
		};

		return Row(name, policy, signOut);
	}

	// ----- shared -----

	private string? Missing()
	{
		if (!_profile.Cloud.HasConnection)
			return "Connect your R2 bucket under Delivery > Cloud storage first. Published versions and the photos the device takes go there.";
		if (string.IsNullOrWhiteSpace(_profile.Cloud.PublicBaseUrl))
			return "Set the bucket's public address under Delivery > Cloud storage. The device downloads the booth from it.";
		return null;
	}

	/// <summary>
	/// Storage is tried in order: the injected delegate, the local testing folder, then R2 from the
	/// profile's settings. Each step falls through when it yields null, and the call throws only
	/// when all three do.
	/// </summary>
	private ICloudStorage Storage() => _storage?.Invoke()
		?? LocalFolderStorage.FromTesting(TestingSettings.Load())
		?? R2Storage.FromSettings(_profile.Cloud)
		?? throw new InvalidOperationException("Cloud storage is not set up.");

	private void SetStatus(string text)
	{
		// Does nothing when this control is not hosted in a StudioWindow.
		if (Window.GetWindow(this) is StudioWindow studio) studio.ShowStatus(text);
	}

	/// <summary>
	/// Below 1 MiB the size shows as whole KB, and from 1 MiB up as MB with at most one decimal.
	/// For example, 512000 bytes gives "500 KB", 1572864 gives "1.5 MB" and 1048576 gives "1 MB".
	/// </summary>
	private static string Size(long bytes)
		=> bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} KB" : $"{bytes / 1024.0 / 1024.0:0.#} MB";

	/// <summary>
	/// A section: a SectionHeader title, a SectionSubtitle one, then the Card holding the content.
	/// </summary>
	private StackPanel Card(string title, string subtitle)
	{
		var content = new StackPanel();
		content.Children.Add(Styled(new TextBlock { Text = title }, "Text.SectionHeader"));
		content.Children.Add(Styled(
			new TextBlock { Text = subtitle, Margin = new Thickness(0, 2, 0, 10) },
			"Text.SectionSubtitle"));

		var card = new Border { Child = content, Margin = new Thickness(0, 0, 0, 16) };
		card.SetResourceReference(StyleProperty, "Card");
		// Cards are appended to the page as they are made, so creation order is display order.
		_page.Children.Add(card);
		return content;
	}

	private static StackPanel Row(params UIElement[] children)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
		foreach (var child in children) row.Children.Add(child);
		return row;
	}

	private static TextBlock Label(string text)
		=> Styled(new TextBlock { Text = text, Margin = new Thickness(0, 10, 0, 4) }, "Text.FieldLabel");

	private static TextBlock Hint(string text)
		=> Styled(new TextBlock { Text = text, Margin = new Thickness(0, 4, 0, 0) }, "Text.Hint");

	private static Button Button(string text, bool primary = false)
	{
		var button = new Button
		{
			Content = text,
			Padding = new Thickness(14, 6, 14, 6),
			Margin = new Thickness(0, 10, 8, 0),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center
		};
		if (primary)
			button.SetResourceReference(StyleProperty, "Button.Primary");
		return button;
	}

	private static Border Notice(string text)
	{
		var border = new Border
		{
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8),
			Padding = new Thickness(12, 9, 12, 9),
			Margin = new Thickness(0, 6, 0, 6),
			Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
		};
		border.SetResourceReference(Border.BackgroundProperty, "Brush.WarningSoft");
		border.SetResourceReference(Border.BorderBrushProperty, "Brush.Warning");
		return border;
	}

	private static T Styled<T>(T element, string style) where T : FrameworkElement
	{
		// Resolved through the element tree rather than Application.Current, so this UI
		// keeps working wherever Studio is hosted.
		element.SetResourceReference(StyleProperty, style);
		// Every styled text block wraps, so long hints and errors stay inside the page width.
		if (element is TextBlock block) block.TextWrapping = TextWrapping.Wrap;
		return element;
	}
}
