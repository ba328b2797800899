using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Test mode's printer: composes the sheet exactly as a real printer would get it and, when asked,
/// saves each copy as a JPEG instead of printing. It can also act out a printer with no paper.
/// </summary>
public sealed class MockPrintProvider : IPrintProvider
{
    private readonly Func<StripLayout> _stripLayout;
    private readonly Func<string, string?> _assets;
    private readonly int _sharpenAmount;
    private readonly bool _savePrintsToDisk;
    private readonly string _folder;
    private readonly bool _simulateFault;
    /// <summary>Jobs so far, so two jobs in the same millisecond keep their own files.</summary>
    private int _jobs;

    /// <param name="folder">where saved prints go; null is the test-print folder under LocalAppData</param>
    /// <param name="simulateFault">every print and readiness check reports a printer out of paper</param>
    public MockPrintProvider(Func<StripLayout> stripLayout, Func<string, string?> assets, int sharpenAmount,
        bool savePrintsToDisk, string? folder, bool simulateFault)
    {
        _stripLayout = stripLayout;
        _assets = assets;
        _sharpenAmount = sharpenAmount;
        _savePrintsToDisk = savePrintsToDisk;
        _folder = folder ?? TestingSettings.TestPrintDirectory;
        _simulateFault = simulateFault;
    }

    public Task PrintAsync(IReadOnlyList<byte[]> photos, CancellationToken ct = default)
        => PrintAsync(photos, PrintJob.Single, ct);

    public Task PrintAsync(IReadOnlyList<byte[]> photos, PrintJob job, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var layout = _stripLayout();
        // Composing takes as long as it would for a real printer, so it runs off the caller's thread too.
        return Task.Run(() =>
        {
            if (_simulateFault) throw new InvalidOperationException("The test printer is out of paper (simulated).");

            using var sheet = SessionImageComposer.ComposeSheet(layout, _assets, _sharpenAmount, photos, job.Tokens);
            if (!_savePrintsToDisk) return;

            var jpeg = JpegEncoder.Encode(sheet);
            Directory.CreateDirectory(_folder);
            // One file a copy, so the folder counts what would have come out of the printer.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Interlocked.Increment(ref _jobs);
            var printer = string.IsNullOrWhiteSpace(job.PrinterId) ? "" : "-" + job.PrinterId;
            for (var copy = 1; copy <= job.SafeCopies; copy++)
                File.WriteAllBytes(Path.Combine(_folder, $"print-{stamp}{printer}-{copy}.jpg"), jpeg);
        }, ct);
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
        => Task.FromResult(_simulateFault
            ? DeviceReadiness.NotReady("The test printer is out of paper (simulated).")
            : DeviceReadiness.Ready);
}
