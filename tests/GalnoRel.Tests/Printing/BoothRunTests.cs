/*
 * This end-to-end test runs a paid booth session in test mode with the mock camera, printer and
 * payment terminal, a real local photo server and QR delivery. A profile with a unique id sends a
 * hotspot tap to payment, and on approval moves to a shoot screen that counts down, captures,
 * prints, delivers and returns to idle. The booth's events are collected into lists, and
 * SessionEnded completes the wait. The test then checks the printed sheet size, the PNG QR code,
 * the served strip fetched over loopback and the session archive. The archive sits under
 * CaptureLibrary.Root and not the temp folder, so the finally block deletes it.
 */
using System.Drawing;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Licensing;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Printing;

public class BoothRunTests
{
    /// <summary>This machine, as the licence sees it: nothing to read.</summary>
    private sealed class NoIdentity : IMachineIdentityReader
    {
        /// <summary>
        /// Returning default gives the licence service no machine identity to bind to.
        /// </summary>
        public MachineIdentity Read() => default;
    }

    /// <summary>
    /// A start screen whose button asks for payment; once paid, the shoot screen counts down,
    /// takes two photos, prints, sends the QR link and returns to the start.
    /// </summary>
    private static Profile BoothProfile() => new()
    {
        Id = "booth-run-" + Guid.NewGuid().ToString("N"),
        StartScreenId = "start",
        Session = new SessionSettings { PhotoCount = 2, DelayBeforeFirstPhotoMs = 1000, DelayBeforeRemainingPhotosMs = 0 },
        StripLayout = new StripLayout
        {
            Enabled = true,
            Dpi = 100,
            StripsPerSheet = 2,
            Slots = StripLayout.BuildEvenSlots(2),
            Texts = [new StripText { Text = "{code}" }],
        },
        Screens =
        [
            new Screen
            {
                // StartScreenId points here, and an approved payment moves the booth to the shoot
                // screen.
                Id = "start",
                OnPaymentApprovedScreenId = "shoot",
                Hotspots = [new Hotspot { Id = "go", Actions = [new BoothAction { Type = ActionType.BeginPaymentSession, Amount = 5m }] }],
            },
            new Screen
            {
                Id = "shoot",
                OnEnterActions =
                [
                    new BoothAction { Type = ActionType.StartCountdown },
                    new BoothAction { Type = ActionType.TriggerCapture },
                    new BoothAction { Type = ActionType.TriggerPrint },
                    new BoothAction { Type = ActionType.TriggerDelivery, Target = "Qr" },
                    new BoothAction { Type = ActionType.ReturnToIdle },
                ],
            },
        ],
    };

    [Fact]
    public async Task A_paid_session_in_test_mode_is_counted_down_taken_composed_printed_linked_and_archived()
    {
        using var temp = new TempFolder();
        var folder = temp.Path;
        var profile = BoothProfile();
        // A 50 ms payment delay keeps the mock approval quick. The other testing flags keep their
        // defaults, so the fault simulations take whatever TestingSettings sets.
        var testing = new TestingSettings { Enabled = true, PaymentDelayMs = 50 };

        // No licence key exists, and the licence server stand-in refuses everything: the booth is in trial.
        using var licenceServer = new StandInServer(_ => new StandInReply(403, "{\"error\":\"refused\"}"));
        // The token, refresh state and clock witness files all live in the temp folder, so the
        // licence state starts empty for each run.
        var licence = new LicenseService(new NoIdentity(), new LicenseClient(licenceServer.BaseUrl),
            tokenPath: Path.Combine(folder, "licence.token"), refreshStatePath: Path.Combine(folder, "refresh.json"),
            witness: new ClockWitness(Path.Combine(folder, "clock.json")));
        // Trial mode is what makes the composer below add the default watermark text.
        Assert.True(licence.State.IsWatermarked);

        // The providers Testing mode selects, as the kiosk makes them.
        using var camera = new MockCameraProvider(profile.LiveView.PreviewFps, testing.SimulateCameraFault);
        await camera.ConnectAsync();
        var printer = new MockPrintProvider(() => profile.StripLayout, _ => null, profile.PrintOptions.SharpenAmount,
            testing.SavePrintsToDisk, Path.Combine(folder, "prints"), testing.SimulatePrinterFault);
        var payment = new MockPaymentProvider(TimeSpan.FromMilliseconds(testing.PaymentDelayMs), testing.PaymentApproves, testing.PaymentVendor);
        using var photoServer = new LocalPhotoServer(StandInServer.FreePort(), Path.Combine(folder, "served"), "127.0.0.1");
        photoServer.Start();
        using var qr = new QrDeliveryProvider(photoServer);

        // The composer and the watermarker read licence.State on each call, so they follow the
        // licence at the time of composing.
        var booth = new BoothStateMachine(profile, payment, camera, printer, [qr],
            new SessionImageComposer(() => profile.StripLayout, _ => null, profile.PrintOptions.SharpenAmount,
                () => licence.State.IsWatermarked ? WatermarkRenderer.DefaultText : null),
            new TrialWatermarker(() => licence.State.IsWatermarked),
            new GdiPhotoFilter(), new GdiSessionAnimator(), new GdiPhotoAdjuster(), null, null, new GdiPhotoFramer());

        var faults = new List<BoothFault>();
        var ticks = new List<CountdownTick>();
        var photos = new List<byte[]>();
        byte[]? qrCode = null;
        decimal? paid = null;
        // The session ends asynchronously from the hotspot tap, and this source gives the test
        // something to await with a timeout.
        var ended = new TaskCompletionSource<BoothSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        booth.ErrorOccurred += (_, fault) => faults.Add(fault);
        booth.CountdownTicked += (_, tick) => ticks.Add(tick);
        booth.PhotoCaptured += (_, photo) => photos.Add(photo);
        booth.PaymentApproved += (_, amount) => paid = amount;
        booth.SessionEnded += (_, session) => ended.TrySetResult(session);
        qr.QrCodeReady += (_, png) => qrCode = png;

        try
        {
            await booth.StartAsync();
            Assert.Equal("start", booth.CurrentScreen.Id);
            // Tapping the hotspot only begins payment. The rest of the run follows from the mock
            // terminal's approval.
            await booth.ActivateHotspotAsync("go");

            // Thirty seconds covers the one-second countdown, two captures, printing and delivery.
            var session = await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Empty(faults);
            Assert.Equal(5m, paid);
            // The one-second delay before the first photo guarantees at least one tick with time
            // left.
            Assert.Contains(ticks, t => t.SecondsRemaining > 0);
            Assert.Equal(2, photos.Count);

            // Printed: one sheet of two strips, saved by the test printer.
            var print = Assert.Single(Directory.GetFiles(Path.Combine(folder, "prints"), "*.jpg"));
            // Two strips per sheet at 100 dpi must give exactly the layout's sheet pixel size.
            using (var sheet = Pictures.Open(File.ReadAllBytes(print)))
                Assert.Equal((profile.StripLayout.SheetPixelWidth, profile.StripLayout.SheetPixelHeight), (sheet.Width, sheet.Height));

            // The QR code was made, and its link serves the composed strip from the photo server on loopback.
            Assert.NotNull(qrCode);
            // The first four bytes are the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, qrCode![..4]);
            // Exactly one file may be in the served folder, searched at any depth.
            var served = Assert.Single(Directory.GetFiles(Path.Combine(folder, "served"), "*", SearchOption.AllDirectories));
            using var http = new HttpClient();
            // The file name is appended to the server's base URL to fetch the strip the QR link
            // points at.
            var linked = await http.GetByteArrayAsync(photoServer.BaseUrl + Path.GetFileName(served));
            using (var strip = Pictures.Open(linked))
                Assert.Equal((profile.StripLayout.StripPixelWidth, profile.StripLayout.StripPixelHeight), (strip.Width, strip.Height));

            // Archived: the session's folder holds its two photos and the strip, and the booth is back at the start.
            var archived = Assert.Single(SessionArchive.Enumerate(profile.Id), s => s.Code == session.Code);
            Assert.Equal(2, archived.PhotoPaths.Count);
            Assert.NotNull(archived.StripPath);
            Assert.Equal("start", booth.CurrentScreen.Id);
        }
        finally
        {
            // The profile id holds a fresh GUID, so this deletes only this run's archive, even
            // when the assertions fail.
            var archive = Path.Combine(CaptureLibrary.Root, profile.Id);
            if (Directory.Exists(archive)) Directory.Delete(archive, recursive: true);
        }
    }
}
