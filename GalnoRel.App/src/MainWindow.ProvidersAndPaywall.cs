using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using GalnoRel.App.Editor;
using GalnoRel.App.Kiosk;
using GalnoRel.Data;
using GalnoRel.Core;
using GalnoRel.Camera;
using GalnoRel.Printing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Delivery.S3;
using GalnoRel.Payment;

namespace GalnoRel.App;

public partial class MainWindow : Window
{
    private static Dictionary<string, string> WithReaderAvailability(Profile profile)
    {
        // Copy into a new case-insensitive dictionary, so the profile's own settings are left as
        // they are and ReaderAvailable overrides any differently cased key.
        Dictionary<string, string> settings = new(profile.Payment.Settings, StringComparer.OrdinalIgnoreCase)
        {
            ["ReaderAvailable"] = profile.PaymentOptions.ReaderAvailable == ReaderAvailability.WheneverTheBoothIsRunning
                ? "always"
                : "session",
        };
        return settings;
    }

    /// <summary>
    /// Set the card reader working in the background, so the PAY buttons come ready rather than
    /// waiting on a slow reader connection. A failed warm-up is logged and otherwise ignored.
    /// </summary>
    private void WarmUpPaymentReader()
    {
        // Only the card-reader providers have a Connect to warm up. Other providers are left as
        // they are.
        Action? connect = _paymentProvider switch
        {
            QibixxPaymentProvider qibixx => qibixx.Connect,
            MdbBoardPaymentProvider board => board.Connect,
            _ => null,
        };
        if (connect is null)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            // The exception is caught inside the task. If it escaped, it would be lost unobserved.
            try { connect(); } catch (Exception ex) { App.LogHandled(ex, "Payment reader warm-up"); }
        });
    }

    private void ApplyMirror()
    {
        // With no camera provider, mirroring follows the profile alone.
        bool mirror = _profile.LiveView.Mirror && (_cameraProvider?.FramesAreMirrorable ?? true);
        LiveViewMirrorTransform.ScaleX = mirror ? -1 : 1;
        // The review image is flipped the same way as the live view, so the guest sees the photo
        // the way they saw themselves.
        PhotoReviewMirrorTransform.ScaleX = LiveViewMirrorTransform.ScaleX;
    }

    /// <summary>
    /// The failover camera switched between the main camera and its backup. Tell the state machine
    /// which one is live, and log which one it settled on, so the session log tells how much of a
    /// night the backup covered.
    /// </summary>
    private void OnCameraSwitched(FailoverCameraProvider camera, bool onBackup)
    {
        _stateMachine.PhotoCameraReplaced = onBackup;
        // The backup camera may differ in FramesAreMirrorable and framing, so both are re-applied
        // on every switch.
        ApplyMirror();
        LayoutLiveViewFraming();
        _statusPushOwed = true;
        if (onBackup)
        {
            _eventLogger.Log(_profile.Id, "CameraOnBackup", camera.Reason ?? "");
            _cloud.Alert("camera-on-backup", camera.Reason ?? "The main camera stopped answering");
            return;
        }
        _eventLogger.Log(_profile.Id, "CameraPrimaryBack");
        _cloud.Alert("camera-primary-back");
        // The main camera is back: re-apply its saved tuning when the profile asks for it.
        if (_profile.CameraTuning.ReapplyOnReconnect)
        {
            ApplyCameraTuning();
        }
    }

    internal static ICameraProvider? CreateCameraProvider(Profile profile, TestingSettings testing)
    {
        // Test mode's mocked camera takes precedence over whatever the profile asks for, so
        // nobody needs to edit the profile to run the whole flow without hardware.
        if (testing.Enabled && testing.MockCamera)
        {
            return new MockCameraProvider(profile.LiveView.PreviewFps, testing.SimulateCameraFault);
        }

        ProviderConfig config = profile.Camera;
        return config.Provider.ToLowerInvariant() switch
        {
            "webcam" => new WebcamProvider(config.Settings, profile.LiveView.PreviewFps, profile.LiveView.JpegQuality),
            "canonedsdk" => new CanonEdsdkProvider(config.Settings, profile.LiveView.PreviewFps, profile.LiveView.OnlyWhenNeeded),
            "sonycrsdk" => new Camera.Sony.SonyCameraProvider(config.Settings, profile.LiveView.PreviewFps),
            "nikonsdk" => new Camera.Nikon.NikonCameraProvider(config.Settings, profile.LiveView.PreviewFps, profile.LiveView.OnlyWhenNeeded),
            _ => null,
        };
    }

    /// <summary>
    /// The strip layout for the design picked in this session and the activity window on now.
    /// </summary>
    private StripLayout CurrentStripLayout => _profile.ResolveStripLayout(
        _stateMachine?.SelectedStripDesignId, CurrentEvent());

    /// <summary>The activity window on at this moment (null when none is).</summary>
    private ActivityWindow? CurrentEvent() => _profile.Activity.EventAt(DateTime.Now);

    private void OnCardPresented()
    {
        // A card arriving outside the wait would alter nothing.
        if (!_stateMachine.IsAskingForPayment)
        {
            return;
        }
        _cardBeingProcessed = true;
        // A card is being processed: that's a guest acting on the wait, the same as a tap.
        _lastActivityAt = DateTime.UtcNow;
        // Give the terminal its own answer limit from here on.
        _waitTimer.Stop();
        _waitTimer.Interval = CardAnswerLimit;
        _waitTimer.Start();
    }

    private void ShowWaitingForCard(decimal amount)
    {
        PaymentSettings payment = _profile.PaymentOptions;
        // A new wait never inherits the card flag from an earlier one.
        _cardBeingProcessed = false;
        // Start the wait's timeout afresh.
        if (TapTimeoutSeconds > 0)
        {
            _waitTimer.Interval = TimeSpan.FromSeconds(TapTimeoutSeconds);
            _waitTimer.Stop();
            _waitTimer.Start();
        }
        if (!_stateMachine.CurrentScreen.ShowWaitingForPayment)
        {
            return;
        }

        // A "waiting for payment" screen dressed to the venue's taste takes the place of the
        // plain overlay.
        Screen? designed = _stateMachine.InterruptionFor(ScreenTrigger.WaitingForPayment);
        if (designed is not null)
        {
            GuardedAsync(() => _stateMachine.ShowInterruptionAsync(
                designed, amount > 0 ? amount.ToString("C") : ""), "Showing the waiting-for-payment screen");
            return;
        }
        if (!payment.ShowWaitingOverlay)
        {
            // A venue that will not have the overlay shown at all gets none; the wait and its
            // timeout still run.
            return;
        }

        IReadOnlyDictionary<string, string> tokens = _stateMachine.ScreenTokens;
        StyledInlines.SetStyled(WaitingHeadline, payment.WaitingHeadline, tokens);
        StyledInlines.SetStyled(WaitingDetail, payment.WaitingDetail, tokens);
        // The detail line is collapsed when its text, with tokens filled in, is blank.
        WaitingDetail.Visibility = string.IsNullOrWhiteSpace(Core.StyledText.Plain(payment.WaitingDetail, tokens))
            ? Visibility.Collapsed
            : Visibility.Visible;
        WaitingAmount.Text = amount > 0 ? amount.ToString("C") : "";
        // A background colour that gives no brush keeps the overlay's current background.
        WaitingOverlay.Background = ColorPickerWindow.BrushFrom(payment.WaitingBackground) ?? WaitingOverlay.Background;
        Brush foreground = ColorPickerWindow.BrushFrom(payment.WaitingTextColor) ?? Brushes.White;
        WaitingHeadline.Foreground = foreground;
        WaitingDetail.Foreground = foreground;
        WaitingAmount.Foreground = foreground;
        // The three-second tap guard in WaitingOverlay_MouseUp counts from here, so it only covers
        // the plain overlay.
        _waitingShownAt = DateTime.UtcNow;
        WaitingOverlay.Visibility = Visibility.Visible;
    }

    private void HideWaitingForCard()
    {
        _waitTimer.Stop();
        _cardBeingProcessed = false;
        WaitingOverlay.Visibility = Visibility.Collapsed;
        // The corner QR spot can hold another code. Hide it only when it still shows this
        // payment's code.
        if (_paymentQr is not null && ReferenceEquals(QrCodeImage.Source, _paymentQr))
        {
            QrCodeBorder.Visibility = Visibility.Collapsed;
        }
        _paymentQr = null;
        WaitingQrBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// How long a guest at the card screen is given, in seconds. A Stripe wait is never cut under
    /// two minutes.
    /// </summary>
    private int TapTimeoutSeconds
    {
        get
        {
            int seconds = _profile.PaymentOptions.EffectiveTapTimeoutSeconds;
            // A timeout of 0 or less stays as it is. A positive Stripe timeout of 45 s becomes 120
            // s, and 300 s stays 300 s.
            return seconds > 0 && _paymentProvider is StripeQrPaymentProvider
                ? Math.Max(seconds, StripeQrPaymentProvider.MinimumWaitSeconds)
                : seconds;
        }
    }

    /// <summary>
    /// The payment link is in (or, when empty, gone), so shown to the guest as a QR code.
    /// </summary>
    private void OnPaymentLinkReady(string url)
    {
        // An empty link withdraws the code that was showing.
        if (url.Length == 0)
        {
            if (_paymentQr is not null && ReferenceEquals(QrCodeImage.Source, _paymentQr))
            {
                QrCodeBorder.Visibility = Visibility.Collapsed;
            }
            _paymentQr = null;
            WaitingQrBorder.Visibility = Visibility.Collapsed;
            return;
        }

        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        // 20 pixels per module, with the quiet zone drawn round the code.
        byte[] png = new PngByteQRCode(data).GetGraphic(20, true);
        BitmapImage bitmap = new();
        using (MemoryStream stream = new(png))
        {
            bitmap.BeginInit();
            // OnLoad reads the whole PNG during EndInit, so the stream can be disposed right
            // after. Freeze makes the image immutable and usable from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        _paymentQr = bitmap;
        ShowPaymentQr();
    }

    /// <summary>Shows the latest QR code wherever a guest might look for it, if a card's still wanted.</summary>
    private void ShowPaymentQr()
    {
        if (_paymentQr is null || !_stateMachine.IsAskingForPayment)
        {
            return;
        }
        WaitingQr.Source = _paymentQr;
        WaitingQrBorder.Visibility = Visibility.Visible;
        // With the overlay up, the code shows inside it only. Otherwise it also goes to the corner
        // QR spot.
        if (WaitingOverlay.Visibility != Visibility.Visible)
        {
            QrCodeImage.Source = _paymentQr;
            PlaceQrCode();
            QrCodeBorder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Tapping the pay screen is treated as backing out, and the booth carries on from there.
    /// </summary>
    private async void WaitingOverlay_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // The press that put the overlay on screen can release over it a frame later and cancel
        // the very payment the guest is starting to make.
        if (DateTime.UtcNow - _waitingShownAt < TimeSpan.FromSeconds(3))
        {
            return;
        }
        // A card's already gone through the reader; cancelling now could take the money for a
        // picture nobody's going to get.
        if (_cardBeingProcessed)
        {
            return;
        }
        _lastActivityAt = DateTime.UtcNow;

        // Backing out of the extras prompt is the guest's answer: carry on with what they have.
        if (_stateMachine.IsAskingForLaterPayment)
        {
            _eventLogger.Log(_profile.Id, "PaymentCanceled", "The guest tapped away the card prompt for an extra; their visit carries on.", sessionCode: SessionCodeOrNull);
            // Hide the overlay before dismissing, so it never sits over the screen the guest goes
            // on to.
            HideWaitingForCard();
            if (_stateMachine.IsInterrupted)
            {
                await GuardedAsync(() => _stateMachine.DismissInterruptionAsync(), "Leaving the waiting-for-payment screen");
            }
            await GuardedAsync(() => _stateMachine.GiveUpOnCardAsync("the guest canceled"), "Canceling the payment request");
            return;
        }

        // Take the request itself back, so the reader stops waiting for a card.
        await GuardedAsync(() => _stateMachine.CancelPaymentRequestAsync("the guest canceled"), "Canceling the payment request");
        _eventLogger.Log(_profile.Id, "PaymentCanceled", "The guest tapped away the card prompt.");
        HideWaitingForCard();
        await LeavePaywallAsync();
    }

    /// <summary>
    /// Dismisses a waiting-for-payment screen and goes back to the start screen if the booth
    /// isn't already on it.
    /// </summary>
    private async Task LeavePaywallAsync()
    {
        if (_stateMachine.IsInterrupted)
        {
            await GuardedAsync(() => _stateMachine.DismissInterruptionAsync(), "Leaving the waiting-for-payment screen");
        }
        if (_stateMachine.CurrentScreen.Id != _profile.StartScreenId)
        {
            await GuardedAsync(() => _stateMachine.ForceReturnToIdleAsync(), "Going back to the start after the wait for a card");
        }
    }

    /// <summary>
    /// The wait for a card ran out. The payment request is withdrawn, so the reader stops
    /// waiting.
    /// </summary>
    private async Task GiveUpWaitingForCardAsync()
    {
        if (!_stateMachine.IsAskingForPayment)
        {
            // The wait is already over: only the overlay is left to clear.
            HideWaitingForCard();
            return;
        }
        // Read the flag before HideWaitingForCard below clears it; after that call the log would
        // always report a plain timeout.
        string detail = _cardBeingProcessed
            ? $"A card was presented but the terminal gave no answer within {CardAnswerLimit.TotalSeconds:0} s; the request was withdrawn."
            : $"No payment after {TapTimeoutSeconds} s; the request was withdrawn.";
        _eventLogger.Log(_profile.Id, "PaymentTimedOut", detail);
        HideWaitingForCard();
        if (_stateMachine.IsInterrupted)
        {
            await GuardedAsync(() => _stateMachine.DismissInterruptionAsync(), "Leaving the waiting-for-payment screen");
        }
        await GuardedAsync(() => _stateMachine.GiveUpOnCardAsync("the wait for a card ran out"), "Withdrawing the payment request");
        _lastActivityAt = DateTime.UtcNow;
    }

    private IPrintProvider? CreatePrintProvider(Profile profile, TestingSettings testing)
    {
        PrintOptions options = profile.PrintOptions;

        // Test mode's mocked printer takes precedence over whatever the profile points at, so
        // nobody needs to edit the profile to run the whole flow without a printer.
        if (testing.Enabled && testing.MockPrinter)
        {
            return new MockPrintProvider(() => CurrentStripLayout,
                relativePath => ProfileLoader.ResolveAsset(profile, relativePath), options.SharpenAmount,
                testing.SavePrintsToDisk,
                null,
                testing.SimulatePrinterFault);
        }
        // Any provider other than "windows" means the booth has no printer.
        if (!profile.Print.Provider.Equals("windows", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new MultiPrinterProvider(profile.Printers, printer => new WindowsPrintProvider(
            string.IsNullOrWhiteSpace(printer.PrinterName) ? null! : printer.PrinterName,
            Math.Min(options.Copies, Math.Max(1, options.MaxCopies)),
            options.Duplex,
            options.SharpenAmount,
            () => CurrentStripLayout,
            relativePath => ProfileLoader.ResolveAsset(profile, relativePath)));
    }

    /// <summary>
    /// Turns the profile's delivery channels into the providers behind them: QR when the photos
    /// have somewhere to go (R2, Cloudinary or the booth's own photo server), plus whatever SMS
    /// and email channels the profile configures.
    /// </summary>
    private List<IDeliveryProvider> CreateDeliveryProviders(List<ProviderConfig> channels)
    {
        List<IDeliveryProvider> providers = [];

        CloudinaryPhotoHost? cloudinary = null;
        if (DeliveryServices.CloudinaryOf(channels) is (var cloudName, var uploadPreset))
        {
            try
            {
                cloudinary = new CloudinaryPhotoHost(cloudName, uploadPreset);
            }
            catch (Exception ex)
            {
                // A Cloudinary that can't be built is logged and left null, so QR falls through to
                // the other hosts.
                SkippedChannel("Qr", $"Cloudinary is not usable: {ex.Message}");
            }
        }

        // A usable Cloudinary host means the local server is not started.
        LocalPhotoServer? photoServer = CreatePhotoServer(channels, hostedOnline: cloudinary is not null);
        _photoServer = photoServer;

        // The SMS line's own photo base address, when one is set, for links texted to a phone.
        string? smsPhotoBaseUrl = channels
            .Where(c => c.Provider.Equals("sms", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Settings.GetValueOrDefault("PublicPhotoBaseUrl", ""))
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        // Where photos are posted online when the cloud shares links: local test storage or R2.
        R2PhotoHost? r2Host = null;
        if (_profile.Cloud.CanShareLinks)
        {
            ICloudStorage? storage = Core.Cloud.LocalFolderStorage.FromTesting(_testing)
                ?? R2Storage.FromSettings(_profile.Cloud);
            if (storage is not null)
            {
                r2Host = new R2PhotoHost(storage, _profile.Cloud.PublicBaseUrl,
                    () => _archivedSendCode ?? SessionCodeOrNull, _profile.Name,
                    _profile.Microsite, _profile.Cloud.LinkPattern, _profile.Cloud.Enabled,
                    _profile.Cloud.UploadPhotos
                        ? () => _archivedSendCode is not null
                            ? Array.Empty<byte[]>()
                            : _stateMachine.OutputPhotos
                        : null);
            }
        }

        PhotoLinks photoLinks = new(photoServer, smsPhotoBaseUrl, cloudinary, r2Host);

        foreach (ProviderConfig config in channels)
        {
            string Get(string key) => config.Settings.GetValueOrDefault(key, "");

            // A channel the booth hasn't ready is skipped cleanly rather than failing halfway through
            // handing out links.
            if (!DeliveryServices.IsReady(config))
            {
                SkippedChannel(config.Provider, "it is missing settings it needs");
                continue;
            }
            DeliveryService service = DeliveryServices.Resolve(config);
            // A constructor that throws skips only this channel, and the rest are still built.
            try
            {
                // The first matching arm wins. For QR that means R2, then Cloudinary, then the
                // booth's photo server. An SMS or email service id not named here falls to the
                // Twilio or SMTP arm.
                IDeliveryProvider? provider = (config.Provider.ToLowerInvariant(), service.Id) switch
                {
                    ("sms", "Textbelt") => new TextbeltSmsProvider(Get("TextbeltKey"), photoLinks, _profile.Messaging),
                    ("sms", "ClickSend") => new ClickSendSmsProvider(Get("ClickSendUsername"), Get("ClickSendApiKey"),
                        Get("ClickSendFrom"), photoLinks, _profile.Messaging),
                    ("sms", _) => new SmsDeliveryProvider(Get("TwilioAccountSid"), Get("TwilioAuthToken"),
                        Get("TwilioFromNumber"), photoLinks, _profile.Messaging),
                    ("email", "Brevo") => new BrevoEmailProvider(Get("BrevoApiKey"), Get("FromAddress"), Get("FromName"), photoLinks, _profile.Messaging),
                    ("email", "SendGrid") => new SendGridEmailProvider(Get("SendGridApiKey"), Get("FromAddress"),
                        Get("FromName"), photoLinks, _profile.Messaging),
                    ("email", _) => new EmailDeliveryProvider(Get("SmtpHost"),
                        int.TryParse(Get("SmtpPort"), out int port) ? port : 587, Get("Username"), Get("Password"),
                        Get("FromAddress"),
                        !bool.TryParse(Get("UseSsl"), out bool useSsl) || useSsl, photoLinks, _profile.Messaging),
                    // QR: the R2 bucket first, then Cloudinary, then the booth's own photo server.
                    ("qr", _) when r2Host is not null => new QrDeliveryProvider(
                        (d, animated, ready, ct) => r2Host.PublishForQrAsync(d, animated, ready, ct)),
                    ("qr", "Cloudinary") when cloudinary is not null => new QrDeliveryProvider(cloudinary),
                    ("qr", _) when photoServer is not null => new QrDeliveryProvider(photoServer),
                    _ => null,
                };
                if (provider is not null)
                {
                    providers.Add(provider);
                }
                else
                {
                    SkippedChannel(config.Provider, $"{service.Name} has nowhere to put the photos");
                }
            }
            catch (Exception ex)
            {
                SkippedChannel(config.Provider, $"it could not start: {ex.Message}");
            }
        }
        return providers;
    }

    private void SkippedChannel(string channel, string why) => _eventLogger.Log(_profile.Id,
        "DeliveryChannelSkipped", $"{DeliveryServices.ChannelLabel(channel)}: {why}.");

    /// <summary>Starts the booth's own photo server when a QR or SMS channel needs it.</summary>
    private LocalPhotoServer? CreatePhotoServer(List<ProviderConfig> channels, bool hostedOnline)
    {
        // Nothing to serve when the photos are already hosted online. The local server is the
        // fallback for booths without an online host.
        bool needsServer = channels.Any(c => c.Provider.Equals("qr", StringComparison.OrdinalIgnoreCase)
            || c.Provider.Equals("sms", StringComparison.OrdinalIgnoreCase)) && !hostedOnline;
        if (!needsServer)
        {
            return null;
        }

        // The first channel of any kind with a positive, readable Port wins. "abc" reads as 0 and
        // is passed over. With none, 8787 is used.
        int port = channels.Where(c => c.Settings.ContainsKey("Port"))
            .Select(c => int.TryParse(c.Settings["Port"], out int value) ? value : 0)
            .FirstOrDefault(value => value > 0);
        try
        {
            LocalPhotoServer server = new(port > 0 ? port : 8787);
            server.Start();
            return server;
        }
        catch (Exception ex)
        {
            _eventLogger.Log(_profile.Id, "DeliveryChannelSkipped", $"The booth's own photo server could not start on port {(port > 0 ? port : 8787)}: {ex.Message}. QR codes and texted links have nowhere to point.");
            // With no server, the QR arm that needs it finds null and the channel is skipped.
            return null;
        }
    }

    private static IPaymentProvider CreatePaymentProvider(Profile profile, TestingSettings testing)
    {
        // Test mode's mocked card takes precedence over whatever the profile points at, so
        // nobody needs to edit the profile to run the whole flow without hardware.
        if (testing.Enabled && testing.MockPayment)
        {
            // A negative simulated delay is clamped to zero.
            return new MockPaymentProvider(TimeSpan.FromMilliseconds(Math.Max(0, testing.PaymentDelayMs)), testing.PaymentApproves, testing.PaymentVendor);
        }

        return profile.Payment.Provider.ToLowerInvariant() switch
        {
            "qibixx" => Traced(QibixxPaymentProvider.Shared(WithReaderAvailability(profile))),
            "mdb board" => Traced(new MdbBoardPaymentProvider(profile.Payment.Settings)),
            "stripe qr" => Traced(new StripeQrPaymentProvider(profile.Payment.Settings)),
            // No provider configured: let the guest through so the booth still works.
            _ => new MockPaymentProvider(TimeSpan.FromMilliseconds(800), true),
        };
    }

    /// <summary>
    /// Routes the payment provider's trace lines into the payment debug log (see PaymentTraceLog)
    /// and notes where this run started. Shared by Qibixx, Stripe's QR path and the MDB board.
    /// </summary>
    private static QibixxPaymentProvider Traced(QibixxPaymentProvider bridge)
    {
        // The start marker is written before subscribing, so it heads this run's trace lines.
        PaymentTraceLog.Write("=== booth started, bridge created ===");
        bridge.Trace += PaymentTraceLog.Write;
        return bridge;
    }

    private static StripeQrPaymentProvider Traced(StripeQrPaymentProvider stripe)
    {
        PaymentTraceLog.Write("=== booth started, Stripe QR payments ===");
        stripe.Trace += PaymentTraceLog.Write;
        return stripe;
    }

    private static MdbBoardPaymentProvider Traced(MdbBoardPaymentProvider board)
    {
        PaymentTraceLog.Write("=== booth started, MDB board created ===");
        board.Trace += PaymentTraceLog.Write;
        return board;
    }

    /// <summary>
    /// The guest notice for this keyboard: shown only on the full keyboard and the numeric pad,
    /// when the profile asks for one.
    /// </summary>
    private string GuestNoticeFor(TouchKeyboardMode mode)
    {
        var notice = _profile.Messaging.ShowsGuestNotice
            && mode is TouchKeyboardMode.Text or TouchKeyboardMode.Numeric;
        // The notice is trimmed. Any other keyboard mode gets an empty string.
        return notice ? _profile.Messaging.GuestNotice.Trim() : "";
    }

    /// <summary>
    /// Watches the booth's connection when a visible profile screen is set to skip while offline:
    /// such screens skip themselves while the internet is down, and the state machine hears when
    /// it goes down. Only wired when such a screen exists.
    /// </summary>
    private void WatchTheInternet()
    {
        if (!_profile.Screens.Any(s => s.SkipWhenOffline && !s.Hidden))
        {
            return;
        }
        InternetMonitor monitor = App.Internet;
        // The state machine gets the connection check only when such a screen exists. In test mode
        // the check can report a simulated outage.
        _stateMachine.IsInternetDown = () => App.InternetDown(_testing);

        int logged = -1;
        EventHandler<bool> onChanged = (_, down) =>
        {
            // logged starts at -1, so the first report always gets logged. After that, a repeat of
            // the state already logged (two "down" reports in a row) is dropped, which keeps the
            // log and the state machine from hearing the same change twice.
            if (Interlocked.Exchange(ref logged, down ? 1 : 0) == (down ? 1 : 0))
            {
                return;
            }
            _eventLogger.Log(_profile.Id, down ? "InternetDown" : "InternetBack",
                down ? "The internet stopped answering; screens set to skip when it is down are skipped."
                     : "The internet answers again; those screens show again.");
            Dispatcher.BeginInvoke(RecheckShowRules);
            if (down)
            {
                // The handler can run off the UI thread, so the state machine is reached through
                // the dispatcher. The catch stays inside the async lambda because an exception
                // escaping it would reach the dispatcher unhandled.
                Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        await _stateMachine.InternetWentDownAsync();
                    }
                    catch (Exception ex) { App.LogHandled(ex, "InternetWentDown"); }
                });
            }
        };
        monitor.Changed += onChanged;
        // The monitor belongs to the App and outlives this window, so the handler is removed when
        // the window closes.
        Closed += (_, _) => monitor.Changed -= onChanged;

        // The monitor's already down when watching starts: start in the right state instead of
        // waiting for the next change.
        if (monitor.IsDown)
        {
            // This goes through the same handler, so it is logged and passed to the state machine
            // like a live change.
            onChanged(this, true);
        }
    }

    /// <summary>Labels the window so nobody mistakes a mocked-out booth for a working one.</summary>
    private void ShowTestModeBadge()
    {
        if (!_testing.AnyMockActive)
        {
            return;
        }

        TestModeText.Text = _demo
            ? $"DEMO  ·  {Core.Ios.IosDevices.For(_profile.Display).Name}  ·  pretend camera, printer and card  ·  Esc closes"
            : $"TEST MODE: simulating {_testing.ActiveSummary}";
        TestModeBadge.Visibility = Visibility.Visible;
        _eventLogger.Log(_profile.Id, "TestModeActive", _testing.ActiveSummary);
    }
}
