using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using GalnoRel.Core;

namespace GalnoRel.Delivery;

/// <summary>
/// Hosts guests' photos on the booth machine itself and hands out QR-sized URLs.
/// The whole point of an on-prem booth: no cloud, no per-photo cost, and the
/// photos never leave the venue. The trade-off is that the guest has to be on
/// the same wifi as the machine – <see cref="BaseUrl"/> is built from this
/// machine's LAN address, which is exactly what the QR code needs to contain.
/// Limitation (by design for a first pass): only works while the booth machine
/// is switched on.
/// </summary>
public sealed class LocalPhotoServer : IDisposable
{
    private const int MaxPublished = 500;
    private const int MaxRequestLineBytes = 8192;
    private const int MaxHeaderLines = 100;

    private readonly TcpListener _listener;
    private readonly string _folder;
    private readonly string _baseUrl;
    private CancellationTokenSource? _cts;

    public string BaseUrl => _baseUrl;

    /// <summary>Failures from the background accept loop, instead of silence.</summary>
    public event EventHandler<Exception>? Faulted;

    public LocalPhotoServer(int port = 8787, string? storageRoot = null)
        : this(port, storageRoot, bindAddress: null)
    {
    }

    /// <summary>Serves on <paramref name="bindAddress"/> rather than the LAN address it would pick, so tests stay on loopback.</summary>
    internal LocalPhotoServer(int port, string? storageRoot, string? bindAddress)
    {
        // Hyper-V/Docker/ZeroTier adapters commonly show up first even though no
        // phone can reach them. Prefer the adapter that currently owns the box's
        // default route – that is the same wifi/LAN the guests are joined to.
        string ip = bindAddress ?? GetLocalIPv4() ?? "127.0.0.1";
        // The listener binds only the chosen LAN address; with no usable adapter it falls back to
        // loopback, which no phone can reach.
        _listener = new TcpListener(IPAddress.Parse(ip), port);
        _baseUrl = $"http://{ip}:{port}/photos/";

        string root = storageRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoRel", "served");
        ClearAbandonedFolders(root);
        // Each instance gets its own fresh folder, so Dispose can delete it whole without touching
        // another instance's files.
        _folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
    }

    // A previous session that ended without Dispose (crash, power cut) leaves
    // photos behind, which would otherwise grow without limit. Only folders old
    // enough to be certainly abandoned are cleared, so a concurrent second booth
    // instance keeps its live files.
    private static void ClearAbandonedFolders(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            foreach (string dir in Directory.EnumerateDirectories(root))
            {
                // A folder's write time changes only when entries in it are added or removed, so a
                // day with no published photo is what counts as abandoned here.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) > TimeSpan.FromDays(1))
                    Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception) { } // best effort
    }

    /// <summary>Starts serving in the background. Safe to call once.</summary>
    public void Start()
    {
        _listener.Start();
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Listener died (network change, socket reset). Tell whoever is
                // watching instead of going silently dead.
                Faulted?.Invoke(this, ex);
                // The loop carries on after a short pause; if the listener stays broken, each
                // further accept fails and raises Faulted again.
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // Wait(0) never blocks: when all 32 slots are taken the new connection is closed at
            // once rather than queued, so the accept loop keeps running.
            if (!_connectionSlots.Wait(0))
            {
                client.Dispose();
                continue;
            }

            // The handler runs with CancellationToken.None so the slot release in finally always
            // runs, even if cancellation arrives before the task starts.
            _ = Task.Run(async () =>
            {
                try { await HandleClientAsync(client, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested) { Faulted?.Invoke(this, ex); }
                finally { _connectionSlots.Release(); }
            }, CancellationToken.None);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            // Phones often hold connections open. The request deadline keeps an
            // idle peer from pinning a connection slot, while a GIF/MP4 transfer
            // gets its 3 minutes.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Two phases on one token source: 15 seconds to send the request line and headers,
            // then the deadline is reset to 3 minutes for the body transfer.
            deadline.CancelAfter(RequestTimeout);
            ct = deadline.Token;
            var stream = client.GetStream();

            // A missing or over-long request line gives an empty method and path, which falls
            // through to the 404 reply.
            string[]? requestLine = (await ReadLineAsync(stream, ct))?.Split(' ');
            string method = requestLine is { Length: >= 1 } ? requestLine[0] : "";
            string path = requestLine is { Length: >= 2 } ? requestLine[1] : "";
            string? range = null;

            // Drain the request headers (until the blank line) so the client does not
            // get a reset mid-send – but keep the single header this server honours.
            for (int headers = 0; headers < MaxHeaderLines; headers++)
            {
                string? header = await ReadLineAsync(stream, ct);
                if (string.IsNullOrEmpty(header)) break;
                if (header.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                    range = header[6..].Trim();
            }
            deadline.CancelAfter(TransferTimeout);

            // Only names registered in _photos are served, so a path naming any other file on disk
            // gets a 404 even if it exists.
            string file = path.TrimStart('/').Replace("photos/", "");
            FileStream? photo = null;
            if (_photos.TryGetValue(file, out string? photoPath))
            {
                try
                {
                    // FileShare.Delete lets eviction or Dispose delete the file while a guest is
                    // still downloading it.
                    photo = new FileStream(photoPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, useAsync: true);
                }
                catch (IOException) { /* removed between the lookup and open */ }
            }
            if (photo is null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), ct);
                return;
            }

            await using (photo)
            {
                string contentType = MediaFormat.ContentTypeForFile(file);
                var length = photo.Length;
                long start = 0;
                long end = length - 1;
                bool partial = false;
                if (range is not null)
                {
                    if (!TryParseRange(range, length, out start, out end))
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{length}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), ct);
                        return;
                    }
                    partial = true;
                }
                // Example: "bytes=100-199" on a 1000-byte file gives start 100, end 199 and count
                // 100.
                long count = end - start + 1;
                byte[] head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(partial ? "206 Partial Content" : "200 OK")}\r\n" +
                    $"Content-Type: {contentType}\r\n" +
                    "Accept-Ranges: bytes\r\n" +
                    (partial ? $"Content-Range: bytes {start}-{end}/{length}\r\n" : "") +
                    $"Content-Length: {count}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, ct);
                // HEAD gets the same headers, including Content-Length, but no body.
                if (!string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase))
                {
                    if (!partial)
                    {
                        await photo.CopyToAsync(stream, ct);
                    }
                    else
                    {
                        photo.Seek(start, SeekOrigin.Begin);
                        var buffer = new byte[81920]; // same 80 KB unit as the full file copy above
                        while (count > 0)
                        {
                            int read = await photo.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), ct);
                            // Stops early if the file turns out shorter than the headers promised;
                            // the client sees a short body.
                            if (read == 0) break;
                            await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                            count -= read;
                        }
                    }
                }
            }
        }
    }

    // Reads one CRLF-terminated line without buffering past it, giving up on
    // lines longer than MaxRequestLineBytes so a long request cannot grow memory.
    private static async Task<string?> ReadLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var buffer = new byte[1];
        // One byte per read so nothing past the line end is consumed from the stream.
        while (await stream.ReadAsync(buffer, ct) > 0)
        {
            if (buffer[0] == '\n') break;
            if (buffer[0] != '\r') bytes.Add(buffer[0]);
            if (bytes.Count > MaxRequestLineBytes) return null;
        }
        // An empty line and a closed connection both return null, which ends header reading.
        return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Parses a single "bytes=" range (start-end, start- or -suffix) against the
    /// file length. Multiple ranges are not served.
    /// </summary>
    public static bool TryParseRange(string header, long length, out long start, out long end)
    {
        start = 0;
        end = length - 1;
        if (length <= 0 || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            return false;

        string spec = header["bytes=".Length..].Trim();
        if (spec.Contains(',')) return false;
        int dash = spec.IndexOf('-');
        if (dash < 0) return false;

        string first = spec[..dash].Trim();
        string last = spec[(dash + 1)..].Trim();
        if (first.Length == 0)
        {
            if (!long.TryParse(last, out long suffix) || suffix <= 0) return false;
            // Suffix form: "bytes=-500" on a 1000-byte file gives 500-999; a suffix longer than
            // the file gives the whole file.
            start = Math.Max(0, length - suffix);
            end = length - 1;
            return true;
        }

        if (!long.TryParse(first, out start) || start < 0 || start >= length) return false;
        if (last.Length == 0)
        {
            end = length - 1;
            return true;
        }
        if (!long.TryParse(last, out end) || end < start) return false;
        // An end past the file is clamped: "bytes=0-5000" on 1000 bytes gives 0-999.
        end = Math.Min(end, length - 1);
        return true;
    }

    private const int MaxConnections = 32;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromMinutes(3);
    private readonly ConcurrentDictionary<string, string> _photos = new();
    private readonly ConcurrentQueue<string> _publishOrder = new();
    private readonly SemaphoreSlim _connectionSlots = new(MaxConnections, MaxConnections);

    public int PublishedCount => _photos.Count;

    /// <summary>
    /// Writes the photo into the public folder under an unguessable name and
    /// returns its URL. Only the newest photos stay served; older ones are deleted.
    /// </summary>
    public string PublishPhoto(byte[] imageData, bool animated = false)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        string extension = MediaFormat.IsMp4(imageData) ? ".mp4" : animated ? ".gif" : ".jpg";
        string file = $"{Guid.NewGuid():N}{extension}";
        Directory.CreateDirectory(_folder);
        string path = Path.Combine(_folder, file);
        File.WriteAllBytes(path, imageData);
        _photos[file] = path;
        _publishOrder.Enqueue(file);

        // Evicts oldest-first until at most 500 remain; the served count never grows past that.
        while (_publishOrder.Count > MaxPublished && _publishOrder.TryDequeue(out string? oldest))
        {
            if (_photos.TryRemove(oldest, out string? oldPath))
                TryDelete(oldPath);
        }

        return _baseUrl + file;
    }

    private static string? GetLocalIPv4()
    {
        var candidates = new List<(int Score, string Address)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            var ipProperties = nic.GetIPProperties();
            bool hasGateway = ipProperties.GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any));
            bool looksVirtual = LooksVirtual(nic.Description) || LooksVirtual(nic.Name);

            foreach (var ip in ipProperties.UnicastAddresses)
            {
                if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] b = ip.Address.GetAddressBytes();
                // 169.254.x.x is link-local, assigned when DHCP failed, so no phone could reach
                // it.
                if (b[0] == 169 && b[1] == 254) continue;

                // Example: a physical wifi adapter with a gateway scores 4+2+1=7; a virtual
                // adapter with no gateway scores 1 at most.
                int score = (hasGateway ? 4 : 0)
                    + (looksVirtual ? 0 : 2)
                    + (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 ? 1 : 0);
                candidates.Add((score, ip.Address.ToString()));
            }
        }

        return candidates.OrderByDescending(c => c.Score).Select(c => c.Address).FirstOrDefault();
    }

    // Adapter descriptions/names for the usual suspects. A VM/VPN adapter can own
    // the default gateway while still being unreachable from a guest phone, so this
    // only ranks candidates – it never filters out the sole physical connection.
    private static bool LooksVirtual(string text) =>
        new[] { "Hyper-V", "vEthernet", "VirtualBox", "VMware", "Virtual", "TAP-", "WireGuard",
                "Tailscale", "ZeroTier", "VPN", "Loopback" }
            .Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception) { } // best effort
    }

    public void Dispose()
    {
        // Cancelling first makes the accept loop treat the exception from Stop as shutdown, not a
        // fault.
        _cts?.Cancel();
        _listener.Stop();
        _photos.Clear();
        try
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, recursive: true);
        }
        catch (Exception) { } // best effort
    }
}
