/*
 * Exercises OptionalUpdateService end to end against an in-memory handler that records every
 * request path and returns canned responses. Each test writes into its own folder under the base
 * directory, deleted on Dispose. Manifest entries are built from the content they should have, so
 * tests control which files match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Launcher;
using Newtonsoft.Json;
using Shared.LauncherConfig;
using Shared.Update;
using Xunit;

public sealed class OptionalUpdateServiceTests : IDisposable
{
    private const string ManifestPath = "/game/update.json";
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh folder; the name is also
    /// the first segment of every entry path.
    /// </summary>
    private readonly string dir = "t" + Guid.NewGuid().ToString("N");
    private readonly Server server = new Server();
    private readonly Reports reports = new Reports();

    public void Dispose()
    {
        if (Directory.Exists(Local(""))) Directory.Delete(Local(""), true);
    }

    private string Local(string name) => Path.Combine(AppContext.BaseDirectory, dir, name);

    /// <summary>
    /// Size uses string length, which equals the UTF-8 byte count only for the ASCII content used
    /// here; the hash is lowercase, unlike FileVerifier's output.
    /// </summary>
    private UpdateFileInfo Entry(string name, string content) =>
        new UpdateFileInfo { Path = dir + "/" + name, Size = content.Length, Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant() };

    private void Serve(string path, string content) =>
        server.Responses[path] = new HttpResponseMessage { Content = new StringContent(content) };

    private void ServeManifest(params UpdateFileInfo[] files) =>
        Serve(ManifestPath, JsonConvert.SerializeObject(new UpdateManifest { FileList = files.ToList() }));

    private Task<bool> Apply(string url = "https://updates.test/game/", string filename = "update.json") =>
        new OptionalUpdateService(new HttpClient(server)).ApplyAsync(new ConfigModel { UpdatesURL = url, UpdateFilename = filename }, reports);

    [Fact]
    public async Task DownloadsOnlyTheFilesThatDiffer()
    {
        Directory.CreateDirectory(Local(""));
        File.WriteAllText(Local("same.txt"), "al dia");
        ServeManifest(Entry("same.txt", "al dia"), Entry("sub dir/new.txt", "nuevo"));
        // Expected download address: base URL, "FileList/", then the entry path with the space
        // percent-encoded, matching the escaped AbsolutePath the handler keys on.
        string download = "/game/FileList/" + dir + "/sub%20dir/new.txt";
        Serve(download, "nuevo");

        Assert.True(await Apply());
        // same.txt already matches its hash, so only the manifest and new.txt are requested.
        Assert.Equal(new[] { ManifestPath, download }, server.Requests);
        Assert.Equal("nuevo", File.ReadAllText(Local("sub dir/new.txt")));
        // "nuevo" is 5 bytes, so a download report shows 5 of 5 bytes.
        Assert.Contains(reports, r => r.StatusKey == "UPDATE_DOWNLOADING" && r.TotalBytesDownloaded == 5 && r.TotalBytes == 5);
    }

    [Theory]
    [InlineData(404)]
    [InlineData(204)]
    [InlineData(0)]
    public async Task NoManifestMeansNoUpdate(int status)
    {
        // Status 0 registers no response, so the handler throws HttpRequestException; all three
        // cases must yield false, not an exception.
        if (status != 0) server.Responses[ManifestPath] = new HttpResponseMessage((HttpStatusCode)status);
        Assert.False(await Apply());
    }

    [Theory]
    [InlineData("ftp://updates.test/game/", "update.json")]
    [InlineData("http://updates.test/game/", "update.json")]
    [InlineData("https://updates.test/game/", "https://other.test/update.json")]
    public async Task RejectsAddressesOutsideTheUpdateServer(string url, string filename)
    {
        // A non-https base or a filename pointing to another host must fail before any request is
        // sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => Apply(url, filename));
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData("a/../b", null)]
    [InlineData("Launcher.exe", null)]
    [InlineData("a/b|A\\b", null)]
    [InlineData("a", "abc")]
    [InlineData(null, null)]
    public async Task RejectsBadManifestsBeforeAnyDownload(string paths, string hash)
    {
        // Cases: a ".." segment, the launcher executable, two paths differing only by case and
        // separator, a hash that is not 64 characters, and malformed JSON.
        if (paths == null) Serve(ManifestPath, "{");
        else ServeManifest(paths.Split('|').Select(p => new UpdateFileInfo { Path = p, Size = 1, Hash = hash ?? new string('a', 64) }).ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => Apply());
        // Only the manifest may be fetched; validation must reject the whole manifest before
        // downloading anything.
        Assert.Equal(new[] { ManifestPath }, server.Requests);
    }

    [Theory]
    [InlineData("nuevo!")]
    [InlineData("nuev")]
    [InlineData("nueva")]
    public async Task BadDownloadKeepsTheOldFile(string served)
    {
        Directory.CreateDirectory(Local(""));
        File.WriteAllText(Local("old.txt"), "viejo");
        // The served body is too long, too short, or the right length with the wrong hash; each
        // must throw, keep "viejo" and leave no .tmp file.
        ServeManifest(Entry("old.txt", "nuevo"));
        Serve("/game/FileList/" + dir + "/old.txt", served);

        await Assert.ThrowsAsync<InvalidDataException>(() => Apply());
        Assert.Equal("viejo", File.ReadAllText(Local("old.txt")));
        Assert.Empty(Directory.GetFiles(Local(""), "*.tmp"));
    }

    private sealed class Server : HttpMessageHandler
    {
        public readonly Dictionary<string, HttpResponseMessage> Responses = new Dictionary<string, HttpResponseMessage>();
        public readonly List<string> Requests = new List<string>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri.AbsolutePath);
            // Unknown paths throw synchronously, which HttpClient surfaces to the service as
            // HttpRequestException.
            return Responses.TryGetValue(request.RequestUri.AbsolutePath, out var response)
                ? Task.FromResult(response) : throw new HttpRequestException("Sin conexión.");
        }
    }

    /// <summary>
    /// Records reports synchronously, unlike Progress&lt;T&gt;, which posts to a captured context,
    /// so every report is present once Apply completes.
    /// </summary>
    private sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => Add(value);
    }
}
