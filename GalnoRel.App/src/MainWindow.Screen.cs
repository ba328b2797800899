using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App;

/// <summary>
/// One screen of MainWindow — background, layout areas, buttons, hotspots, elements and overlays.
/// </summary>
public partial class MainWindow
{
		/// <summary>
		/// Draws the current screen: background, layout areas, buttons and hotspots.
		/// </summary>
		private void RenderScreenCore(Screen screen)
		{
			// Drawing counts as activity. RedrawKeepingQr puts the old time back.
			_lastActivityAt = DateTime.UtcNow;
			// Snapshots of what this draw was based on, compared later to decide whether a redraw
			// is needed.
			_renderedRecording = CurrentRecordingState();
			_renderedRuleAnswers = ShowRuleAnswers(screen);
			ApplyExitButton(screen);
			RenderCustomCode(screen);

			// Per-screen state from the previous screen is dropped before anything new is drawn.
			FormHost.Child = null;
			FormHost.Visibility = Visibility.Collapsed;
			_formDraft.Clear();
			_formVisuals = null;
			_photoPanes.Clear();
			PhotoPaneHost.Children.Clear();
			HotspotCanvas.Children.Clear();
			ClearDynamicLayers();

			// A screen shown for status changes keeps the waiting overlay and card wait up.
			if (!screen.IsInterruption)
			{
				WaitingOverlay.Visibility = Visibility.Collapsed;
				if (!_stateMachine.IsAskingForPayment)
				{
					// The card wait stays up while payment is still being asked for.
					HideWaitingForCard();
				}
			}
			if (screen.Id == _profile.StartScreenId)
			{
				// Queued, it runs once this render has finished.
				Dispatcher.BeginInvoke(ApplySchedule, DispatcherPriority.Background);
			}

			// Test-mode info line: screen id, design and filter.
			if (_testing.Enabled)
			{
				DebugLabel.Visibility = Visibility.Visible;
				DebugLabel.Text =
					$"Screen: {screen.Id}  |  Filter: {_stateMachine.SelectedFilterId}  |  Design: {_stateMachine.SelectedStripDesignId}  |  AI: {_stateMachine.ActiveAiFilter?.Id ?? "-"}";
			}
			else
				DebugLabel.Visibility = Visibility.Collapsed;

			QrCodeBorder.Visibility = Visibility.Collapsed;
			CloseQrPopup();
			RenderInlinePicker(screen);
			if (screen.ShowQrCode)
			{
				_qrExpectedScreen = screen;
				_qrForViewer = false;
			}
			ShowPaymentQr();
			PhotoReviewBorder.Visibility = Visibility.Collapsed;

			// Countdown panel: what it reads and how fast it ticks follow the screen.
			bool countsDown = ScreenElements.CountsDown(screen) && Shows(screen, "countdown");
			if (countsDown)
				StyleCountdown(screen);
			else
				StopCountdownGif();
			CountdownPanel.Visibility = countsDown ? Visibility.Visible : Visibility.Collapsed;

			// Live view: shown in the screen's region, hidden on every other screen.
			bool showLiveView = screen.ShowLiveView && _profile.LiveView.Enabled && _cameraProvider != null && Shows(screen, "live");
			_liveViewRegion = screen.LiveViewRegion ?? LayoutRegion.Full();
			// CompareExchange with 0 and 0 reads the flag without changing it. The frame is
			// cleared only when the view was hidden and no frame was shown in the last 1000 ms.
			if (showLiveView && Interlocked.CompareExchange(ref _liveViewShown, 0, 0) == 0
				&& Environment.TickCount64 - _liveFrameShownAt > 1000)
			{
				// Shown again after a while: drop the frame left from before until the first new one lands.
				LiveViewImage.Source = null;
				_liveFrameSize = default;
			}
			LiveViewClip.Visibility = showLiveView ? Visibility.Visible : Visibility.Collapsed;
			// Written only after the check above, which needs the value left by the previous
			// render.
			Interlocked.Exchange(ref _liveViewShown, showLiveView ? 1 : 0);
			// Custom code that wants frames keeps the camera running even when the live view is
			// hidden.
			_screenWantsLiveView = showLiveView || _customCode is { WantsFrames: true };
			ApplyLiveViewWanted();
			// The background is skipped only when the live view covers the whole screen. Only then
			// can the design go above it.
			bool viewFills = showLiveView && _liveViewRegion.IsFullScreen;
			bool overViewport = viewFills && screen.DesignAboveLiveView;

			// The screen's elements are drawn on top of the background, in the layer order the designer set.
			RenderBackground(screen, !viewFills);
			RenderDesignOverlay(screen, overViewport);
			RenderOverlay(screen, _stateMachine.CurrentOverlayId);
			RenderDesignAssets(screen);
			StripPreviewRotate.Angle = screen.StripPreviewRotation;// read by every preview drawn below
			RenderStripPreview(screen);
			RenderAnimationPreview(screen);
			RenderSessionVideo(screen);
			RenderForm(screen);
			RenderStatusDetail(screen);
			// The AI ticker runs only while an AI result is pending.
			if (_stateMachine.IsAiPending)
				StartAiTicker();
			else
				StopAiTicker();
			RenderSessionBrowser(screen);
			PlacePhotoReview(screen);
			LayoutOverlays();
			RenderStripDesignChoices(screen);
			// Buttons: the screen's own, each shown by the same rule every other element uses.
			foreach (var hotspot in screen.Hotspots.Where(pick => Shows(screen, $"button:{pick.Id}")))
			{

				var button = new Button
				{
					Tag = hotspot,
					Style = ThemeResources.Res(this, "Button.Hotspot"),
				};
				// Without a label, the button's id becomes its accessible name.
				AutomationProperties.SetName(button, string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label);
				// A second press while this button's chain is still running is ignored.
				bool running = false;
				// The flag belongs to this one button. The finally clears it even when the chain
				// throws, so the button works again.
				button.Click += async (_, _) =>
				{
					if (running)
						return;
					running = true;
					try { await RunHotspotAsync(hotspot); }
					finally { running = false; }
				};
				AddDynamicLayer($"button:{hotspot.Id}", button, true);
			}
			// Placed once all layers exist. Layer order is applied last, over everything added
			// above.
			LayoutHotspots();
			ApplyLayerOrder(screen);
		}

		/// <summary>
		/// The screen's own condition for the element, then the rule the designer set on it.
		/// </summary>
		private bool Shows(Screen screen, string key)
		{
			if (!ScreenConditions.Applies(ScreenConditions.Of(screen, key), _stateMachine.SelectedCapture,
					_stateMachine.SessionMode, _stateMachine.IsAiPending, CurrentRecordingState()))
				return false;
			return !screen.ElementRules.TryGetValue(key, out var rule)
				|| RuleChecker.Holds(rule, _stateMachine.RuleFactsNow());
		}

		/// <summary>
		/// Which of this screen's rules hold right now.
		/// </summary>
		private IReadOnlyDictionary<string, bool> ShowRuleAnswers(Screen screen)
		{
			if (screen.ElementRules.Count == 0)
				return new Dictionary<string, bool>();
			var facts = _stateMachine.RuleFactsNow();
			return screen.ElementRules.ToDictionary(r => r.Key, r => RuleChecker.Holds(r.Value, facts));
		}

		/// <summary>
		/// Redraws the current screen when one of its rules changed its answer since it was drawn.
		/// </summary>
		private void RecheckShowRules()
		{
			var screen = _stateMachine.CurrentScreen;
			// Status screens and screens without rules are never redrawn here.
			if (screen.ElementRules.Count == 0 || _stateMachine.IsShowingStatus)
			{
				return;
			}
			// Mid-flow: a redraw would replace what is under way.
			if (_stateMachine.IsAskingForPayment || _panelsOpen > 0 || _chainsRunning > 0
				|| ScreenElements.CountsDown(screen))
			{
				return;
			}
			// A rule with no answer from the last draw counts as changed, so it forces a redraw.
			if (ShowRuleAnswers(screen).All(r =>
				    _renderedRuleAnswers.TryGetValue(r.Key, out var shown) && shown == r.Value))
			{
				return;
			}
			// Checked last: a form with typed input is never redrawn, so that input is kept.
			if (screen.Form != null && _formDraft.Count > 0)
				return;
			RedrawKeepingQr(screen);
		}

		/// <summary>
		/// Redraws a screen and puts back the QR code and QR pop-up that were open over it.
		/// </summary>
		private void RedrawKeepingQr(Screen screen)
		{
			var screenQr = QrCodeBorder.Visibility == Visibility.Visible ? QrCodeImage.Source : null;
			// The pop-up's image is kept only while _pendingNumber is null.
			var popupQr = _pendingNumber == null && PopupQrBorder.Visibility == Visibility.Visible
				? PopupQrImage.Source : null;

			// Rendering restamps the activity clock; a redraw is no activity.
			var activityAt = _lastActivityAt;
			RenderScreen(screen);
			_lastActivityAt = activityAt;

			// Restored only if the redraw left the state machine on this same screen. The QR's
			// visibility is worked out again under the current "qr" rule.
			if (screenQr != null && _stateMachine.CurrentScreen == screen)
			{
				QrCodeImage.Source = screenQr;
				PlaceQrCode();
				QrCodeBorder.Visibility = Shows(screen, "qr") ? Visibility.Visible : Visibility.Collapsed;
			}
			if (popupQr != null && _stateMachine.CurrentScreen == screen
				&& screen.QrPopup is { } popup && Shows(screen, "qr"))
			{
				ShowQrPopup(popup, popupQr);
			}
		}

		/// <summary>
		/// Whether anything needs the kiosk camera's frames.
		/// </summary>
		private void ApplyLiveViewWanted()
		{
			if (_cameraProvider != null)
			{
				// A session recording keeps frames coming only when it has no recording camera of
				// its own.
				_cameraProvider.LiveViewWanted = _screenWantsLiveView || Volatile.Read(ref _outsideLive) != 0
					|| (_recordingCamera == null && _stateMachine.IsSessionRecording);
			}
		}

		/// <summary>Opens the second screen when the profile asks for one and this PC has the display.</summary>
		private void StartSecondScreen()
		{
			if (_demo || !_profile.Display.SecondScreenEnabled
				|| !SecondScreen.ScreensOf(_profile).Any())
				return;

			if (SecondScreenWindow.BoundsOnThisPc(out var reason) is not { } bounds)
			{
				_eventLogger.Log(_profile.Id, "SecondScreen", $"Not shown: {reason}.");
				return;
			}

			try
			{
				// Without a camera the display mirrors whenever the profile asks for it.
				var mirrors = _profile.LiveView.Mirror && (_cameraProvider?.FramesAreMirrorable ?? true);
				_outside = new SecondScreenWindow(_profile, bounds, mirrors, Shows);
				_outside.Show();

				_outsideTimer.Tick += (_, _) => UpdateSecondScreen();
				_outsideTimer.Start();

				UpdateSecondScreen();
				// Showing the second window activates it, so focus returns to the kiosk window.
				Activate();
			}
			catch (Exception ex)
			{
				// With _outside null, UpdateSecondScreen does nothing.
				_outside = null;
				App.LogHandled(ex, "Opening the second screen");
			}
		}

		/// <summary>
		/// Drives the customer's display off the kiosk's screen.
		/// </summary>
		private void UpdateSecondScreen()
		{
			if (_outside == null)
				return;
			var shown = SecondScreen.Pick(_profile, _stateMachine.CurrentScreen.Id, _stateMachine.IsAskingForPayment);
			_outside.ShowScreen(shown, _stateMachine.ScreenTokens);
			// The camera follows what the customer's display is showing.
			var wants = _outside.WantsLiveView ? 1 : 0;
			// Exchange returns the old value, so the camera is updated only when the second
			// display's need actually changes.
			if (Interlocked.Exchange(ref _outsideLive, wants) != wants)
				ApplyLiveViewWanted();
		}

		/// <summary>
		/// Reacts to the start and the end of a session recording.
		/// </summary>
		private void OnSessionRecordingChanged()
		{
			ApplyLiveViewWanted();

			bool recording = _stateMachine.IsSessionRecording;
			if (recording && _profile.SessionRecording.ShowRecDot)
			{
				// Below a possible test badge.
				SessionRecDot.Margin = TestModeBadge.Visibility == Visibility.Visible
					? new Thickness(0, 64, 24, 0) : new Thickness(0, 24, 24, 0);
				SessionRecDot.Visibility = Visibility.Visible;
				StartRecTicker();
			}
			else
			{
				SessionRecDot.Visibility = Visibility.Collapsed;
				// While recording with the dot turned off, the ticker is left as it is. It is
				// stopped only once the recording has ended.
				if (!recording)
					StopRecTicker();
			}

			var screen = _stateMachine.CurrentScreen;

			// A screen with an element whose recording condition changed its verdict is redrawn, unless the
			// customer is filling in its form.
			var now = CurrentRecordingState();
			// Both calls pass the same default capture, normal mode and no pending AI, so only the
			// recording state differs and a change in the verdict comes from the recording alone.
			if (screen.ElementConditions.Values
					.Where(w => w is ShowWhen.RecordingOnly or ShowWhen.HasRecordingOnly)
					.Any(w => ScreenConditions.Applies(w, default, BoothMode.PrintAndDigital, false, now)
						!= ScreenConditions.Applies(w, default, BoothMode.PrintAndDigital, false, _renderedRecording)))
			{
				// With a draft in the form this falls through to the rule check, which also leaves
				// the form alone.
				if (screen.Form == null || _formDraft.Count <= 0)
				{
					RedrawKeepingQr(screen);
					// The full redraw already covers the rule check, the texts and both previews
					// below.
					return;
				}
			}
			RecheckShowRules();

			RefreshScreenTexts();

			// An animation preview shows the finished recording when the session video widget does not.
			if (screen.ShowAnimationPreview && !SessionVideoWidgetPlays(screen))
			{
				var finished = _stateMachine.FinishedSessionRecordingPath;
				// The preview is redrawn only for a finished recording it is not already showing.
				if (finished != null && finished != _recordingPreviewShown)
					RenderAnimationPreview(screen);
			}
			if (screen.ShowSessionVideo && _stateMachine.FinishedSessionRecordingPath != _sessionVideoShown)
				RenderSessionVideo(screen);
		}

		/// <summary>
		/// Ticks the REC dot once a second while a session recording is open.
		/// </summary>
		private void StartRecTicker()
		{
			UpdateRecDot();
			// The text is refreshed even when a timer already exists. Only one timer is ever kept.
			if (_recTicker != null)
				return;
			_recTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			_recTicker.Tick += (_, _) =>
			{
				// The recording ended without a notification: react to it here.
				if (!_stateMachine.IsSessionRecording)
				{
					OnSessionRecordingChanged();
					return;
				}
				UpdateRecDot();
				ResolveScreenTexts();
			};
			_recTicker.Start();
		}

		/// <summary>
		/// Stops the REC dot's once-a-second update.
		/// </summary>
		private void StopRecTicker()
		{
			_recTicker?.Stop();
			_recTicker = null;
		}

		private void UpdateRecDot()
		{
			var started = _stateMachine.SessionRecordingStartedUtc;
			SessionRecText.Text =
				started is { } at ? $"REC {DateTime.UtcNow - at:m\\:ss}" : "REC";
		}

		/// <summary>
		/// Shows the session's animation on the screen — the finished recording, the session video, or the
		/// animation composed from the captured photos.
		/// </summary>
		private async void RenderAnimationPreview(Screen screen)
		{
			// Everything is reset first, so a screen that hides the preview leaves nothing
			// playing.
			_animationPlayer?.Stop();
			StopPreviewVideo();
			AnimationPreviewBorder.Visibility = Visibility.Collapsed;
			AnimationPreviewImage.Source = null;
			_recordingPreviewShown = null;

			if (!screen.ShowAnimationPreview || !Shows(screen, "animation"))
				return;

			bool recordingBound = ScreenConditions.Of(screen, "animation")
				is ShowWhen.RecordingOnly or ShowWhen.HasRecordingOnly;
			// A photo strip session also shows the finished recording, not only a recording-bound
			// preview.
			if ((recordingBound || _stateMachine.SelectedCapture == SessionKind.Stills)
				&& _stateMachine.FinishedSessionRecordingPath is { } recordingPath)
			{
				// With the session video widget playing the recording, the preview shows nothing for a
				// recording-bound preview and falls through to the photos otherwise.
				if (SessionVideoWidgetPlays(screen))
				{
					if (recordingBound)
						return;
				}
				else
				{
					PlayRecordingInPreview(screen, recordingPath);
					_recordingPreviewShown = recordingPath;
					return;
				}
			}

			// Without captured photos nothing is shown, even in a video session.
			if (_stateMachine.CapturedPhotos.Count == 0)
				return;

			// A video session shows its session video.
			if (CaptureModes.IsVideo(_stateMachine.SelectedCapture))
			{
				if (_stateMachine.SessionVideoPath is not { } path || !File.Exists(path))
					return;
				try
				{
					_animationRegion = screen.AnimationPreviewRegion ?? DefaultStripPreviewRegion();
					AnimationPreviewBorder.Visibility = Visibility.Visible;
					AnimationPreviewImage.Visibility = Visibility.Collapsed;
					AnimationPreviewVideo.Visibility = Visibility.Visible;
					LayoutOverlays();
					AnimationPreviewVideo.IsMuted = false;
					AnimationPreviewVideo.Source = new Uri(path, UriKind.Absolute);
					AnimationPreviewVideo.Play();
				}
				catch (Exception ex)
				{
					StopPreviewVideo();
					AnimationPreviewBorder.Visibility = Visibility.Collapsed;
					_eventLogger.Log(_profile.Id, "Error", $"Could not play the session video: {ex.Message}");
				}
				return;
			}

			// A render that finishes after the screen has changed, or after a newer one started, is dropped.
			var renderQueued = Interlocked.Increment(ref _animationRenderToken);
			byte[]? animation;
			try
			{
				// Composed on the thread pool. The await resumes on the UI thread, where the
				// controls below are touched.
				animation = await Task.Run(() => _stateMachine.TryGetPhotosAnimation());
			}
			catch (Exception ex)
			{
				_eventLogger.Log(_profile.Id, "Error", $"Could not compose the session animation for the screen: {ex.Message}");
				return;
			}
			if (animation == null || renderQueued != _animationRenderToken || _stateMachine.CurrentScreen != screen)
				return;

			try
			{
				_animationPlayer ??= CreateAnimationPlayer();
				_animationRegion = screen.AnimationPreviewRegion ?? DefaultStripPreviewRegion();
				AnimationPreviewBorder.Visibility = Visibility.Visible;
				LayoutOverlays();
				// The stream is read-only over the composed bytes.
				_animationPlayer.Play(new MemoryStream(animation, false));
			}
			catch (Exception ex)
			{
				AnimationPreviewBorder.Visibility = Visibility.Collapsed;
				_eventLogger.Log(
					_profile.Id,
					"Error",
					$"Could not play the session animation: " + ex.Message);
			}
		}

		/// <summary>
		/// The session recording's state — what an element's recording condition is about.
		/// </summary>
		private RecordingState CurrentRecordingState() => new(
			_stateMachine.IsSessionRecording,
			_stateMachine.HasSessionRecording,
			_stateMachine.SessionVideoSent);

		/// <summary>
		/// Plays the finished recording in the animation preview.
		/// </summary>
		private void PlayRecordingInPreview(Screen screen, string path)
		{
			try
			{
				_animationRegion = screen.AnimationPreviewRegion ?? DefaultStripPreviewRegion();
				AnimationPreviewBorder.Visibility = Visibility.Visible;
				AnimationPreviewImage.Visibility = Visibility.Collapsed;
				AnimationPreviewVideo.Visibility = Visibility.Visible;
				LayoutOverlays();
				AnimationPreviewVideo.IsMuted = false;
				AnimationPreviewVideo.Source = new Uri(path, UriKind.Absolute);
				AnimationPreviewVideo.Play();
			}
			catch (Exception ex)
			{
				StopPreviewVideo();
				AnimationPreviewBorder.Visibility = Visibility.Collapsed;
				_eventLogger.Log(_profile.Id, "Error", $"Could not play the session video: {ex.Message}");
			}
		}

		/// <summary>
		/// Stops the preview's video and puts the image back in its place.
		/// </summary>
		private void StopPreviewVideo()
		{
			AnimationPreviewVideo.Stop();
			AnimationPreviewVideo.Close();
			AnimationPreviewVideo.Source = null;
			AnimationPreviewVideo.Visibility = Visibility.Collapsed;
			AnimationPreviewImage.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Starts the finished session recording on its video widget, or puts it away when the screen has
		/// none or the file is gone.
		/// </summary>
		private void RenderSessionVideo(Screen screen)
		{
			string? path = null;
			if (SessionVideoWidgetPlays(screen)
				&& _stateMachine.FinishedSessionRecordingPath is { } taken
				&& File.Exists(taken) && taken != _sessionVideoFailed)
			{
				path = taken;
			}
			if (path == null)
			{
				StopSessionVideo();
				return;
			}

			_sessionVideoRegion = screen.SessionVideoRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.SessionVideo);
			// The same file already visible keeps playing from where it is, instead of starting
			// again unmuted.
			if (path == _sessionVideoShown && SessionVideoBorder.Visibility == Visibility.Visible)
				// Already playing: only put it back where the screen says it goes.
				LayoutOverlays();
			else
			{
				StopSessionVideo();
				try
				{
					SessionVideoBorder.Visibility = Visibility.Visible;
					LayoutOverlays();
					SessionVideoPlayer.IsMuted = false;
					SessionVideoPlayer.Source = new Uri(path, UriKind.Absolute);
					SessionVideoPlayer.Play();
					// Set only once Play was called without an exception. StopSessionVideo above
					// has just cleared it.
					_sessionVideoShown = path;
				}
				catch (Exception ex)
				{
					StopSessionVideo();
					_eventLogger.Log(_profile.Id, "Error", $"Could not play the session video: {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Whether the session video widget may play on this screen, regardless of whether a file exists.
		/// </summary>
		private bool SessionVideoWidgetPlays(Screen screen)
			=> _sessionRecordingUnlocked && screen.ShowSessionVideo && Shows(screen, "sessionvideo");

		private void StopSessionVideo()
		{
			SessionVideoPlayer.Stop();
			SessionVideoPlayer.Close();
			SessionVideoPlayer.Source = null;
			SessionVideoBorder.Visibility = Visibility.Collapsed;
			_sessionVideoShown = null;
		}

		private void SessionVideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
		{
			// Later loops play muted.
			SessionVideoPlayer.IsMuted = true;
			SessionVideoPlayer.Position = TimeSpan.Zero;
			SessionVideoPlayer.Play();
		}

		private void SessionVideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
			_eventLogger.Log(_profile.Id, "Error", $"The session video would not play: {e.ErrorException?.Message}");
			// Not retried for the same file.
			_sessionVideoFailed = _sessionVideoShown;
			StopSessionVideo();
		}

		/// <summary>Keeps the recording looping in the animation preview, muted after the first play.</summary>
		private void AnimationPreviewVideo_MediaEnded(object sender, RoutedEventArgs e)
		{
			AnimationPreviewVideo.IsMuted = true;
			AnimationPreviewVideo.Position = TimeSpan.Zero;
			AnimationPreviewVideo.Play();
		}

		private void AnimationPreviewVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
			_eventLogger.Log(_profile.Id, "Error", $"The session video would not play: {e.ErrorException?.Message}");
			StopPreviewVideo();
			AnimationPreviewBorder.Visibility = Visibility.Collapsed;
			_clipWouldNotPlay = true;
			RenderStripPreview(_stateMachine.CurrentScreen);
		}

		private AnimatedGifPlayer CreateAnimationPlayer()
		{
			var player = new AnimatedGifPlayer(AnimationPreviewImage);
			player.PlaybackDegraded += (_, message) => _eventLogger.Log(_profile.Id, "Error", message);
			return player;
		}
}
