using System.IO;

namespace GalnoRel.App;

/// <summary>
/// Every line the card reader's bridge and the QR payment service report, with the time, in
/// one file a technician can read when a payment went wrong.
/// </summary>
public static class PaymentTraceLog
{
    private static readonly object Gate = new();

    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "payment-trace.log");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The trace is a help, never a reason for a payment to fail.
        }
    }
}
