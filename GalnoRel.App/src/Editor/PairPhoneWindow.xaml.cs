using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GalnoRel.App.Editor;

/// <summary>
/// The pairing code on screen while a phone syncs with this booth: the QR code to scan, the
/// run's progress, and the question whether a phone that scanned it may join, put to whoever
/// is standing at the booth.
/// </summary>
public partial class PairPhoneWindow : Window
{
    private TaskCompletionSource<bool>? _asking;
    private bool _done;

    /// <summary>Raised when pairing is stopped before it ended, by the button or by closing the window.</summary>
    public event Action? Canceled;

    public PairPhoneWindow(byte[] qrPng, string pairId, string boothName)
    {
        InitializeComponent();
        HeadText.Text = "Pair a phone with " + boothName;
        PairIdText.Text = "Booth ID  " + pairId;
        var image = new BitmapImage();
        using (var stream = new MemoryStream(qrPng))
        {
            image.BeginInit();
            // OnLoad decodes during EndInit, so the stream can close with the using block.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
        }
        image.Freeze();
        QrImage.Source = image;
    }

    /// <summary>A line of progress from the pairing run.</summary>
    public void Show(string message) => MessageText.Text = message;

    /// <summary>
    /// Asks whether the phone that scanned the code may join. Closing the window, or a later
    /// question, answers no.
    /// </summary>
    public Task<bool> AskAsync(string phoneName)
    {
        _asking?.TrySetResult(false);
        _asking = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        AskText.Text = phoneName + " scanned the code and wants to follow this booth. Allow it?";
        AskPanel.Visibility = Visibility.Visible;
        Activate();
        return _asking.Task;
    }

    /// <summary>The run has ended: the code goes away, and its last message stays to be read.</summary>
    public void Done(bool added, string message)
    {
        _done = true;
        Answer(false);
        HeadText.Text = added ? "The phone is paired" : "No phone was paired";
        ScanText.Visibility = QrImage.Visibility = PairIdText.Visibility = Visibility.Collapsed;
        if (message.Length > 0)
        {
            MessageText.Text = message;
        }
        CloseButton.Content = "Close";
    }

    private void Answer(bool allow)
    {
        AskPanel.Visibility = Visibility.Collapsed;
        _asking?.TrySetResult(allow);
        _asking = null;
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => Answer(true);

    private void Deny_Click(object sender, RoutedEventArgs e) => Answer(false);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closed(object? sender, EventArgs e)
    {
        Answer(false);
        if (!_done)
        {
            Canceled?.Invoke();
        }
    }
}
