using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using GalnoRel.Delivery;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class LocalPhotoServerTests
{
    [Fact]
    public async Task Serves_a_published_photo_with_ranges_and_refuses_paths_outside_its_folder()
    {
        using var temp = new TempFolder();
        string root = temp.Path;
        File.WriteAllText(Path.Combine(root, "secret.txt"), "not for guests");
        int port = StandInServer.FreePort();
        using (var server = new LocalPhotoServer(port, root, "127.0.0.1"))
        {
            server.Start();
            byte[] photo = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            string url = server.PublishPhoto(photo);
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(100, 199);

            using var response = await http.SendAsync(request);

            Assert.StartsWith($"http://127.0.0.1:{port}/photos/", url);
            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.Equal("bytes 100-199/1000", response.Content.Headers.ContentRange!.ToString());
            Assert.Equal(photo[100..200], await response.Content.ReadAsByteArrayAsync());
            Assert.StartsWith("HTTP/1.1 404", await RawGetAsync(port, "/photos/../secret.txt"));
        }
    }

    /// <summary>A request sent as typed: HttpClient would tidy the dots out of the path.</summary>
    private static async Task<string> RawGetAsync(int port, string path)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        return await new StreamReader(stream, Encoding.ASCII).ReadToEndAsync();
    }
}
