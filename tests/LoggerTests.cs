/*
 * Tests drive Logger through the calls a host makes (Open, GetContent, WriteValue, Close) and
 * record every list and log line it reports. Each test gets its own temporary folder of one-byte
 * snapshot files. Their file times are set to seconds of one fixed minute, so display names and
 * order can be checked exactly. Lists can arrive from other threads after a call returns, so
 * results are polled with WaitFor. xUnit builds a new instance for each test and calls Dispose
 * afterwards, which removes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Itgmbh.Elvis.CustomBehaviour;
using WebCamLogger;
using Xunit;

public class LoggerTests : IDisposable
{
    /// <summary>
    /// Lists and Log are locked because callbacks may come from the logger's threads while the test
    /// thread reads them. Last is null until a first list arrives.
    /// </summary>
    class RecordingHost : ICustomProcessPortHost, IElvisProject, IElvisLog
    {
        public bool Online;
        public readonly List<MediaContent[]> Lists = new List<MediaContent[]>();
        public readonly List<string> Log = new List<string>();
        public IElvisProject Project => this;
        public IElvisLog GetLogger(string name) => this;
        public void OnStatusChanged(bool online) => Online = online;
        public void ContentAvailable(string parentId, bool includeFolders, bool includeItems, MediaContent[] items) { lock (Lists) Lists.Add(items); }
        public MediaContent[] Last { get { lock (Lists) return Lists.LastOrDefault(); } }
        public string[] LastNames => Last?.Select(e => e.DisplayName).ToArray();
        public void Info(string message) { lock (Log) Log.Add("info " + message); }
        public void Warn(string message) { lock (Log) Log.Add("warn " + message); }
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void ErrorFormat(string format, params object[] args) { lock (Log) Log.Add("error " + string.Format(format, args)); }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so every test instance has a distinct
    /// folder name.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly RecordingHost _host = new RecordingHost();
    readonly Logger _logger = new Logger();

    public LoggerTests()
    {
        Directory.CreateDirectory(_folder);
        _logger.SnapshotDirectory = _folder;
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Both creation and write time are set, so the test holds whichever of the two the logger
    /// reads. Passing a name such as "Other.png" makes a file outside the snapshot naming pattern.
    /// </summary>
    string MakeSnapshot(int second, string name = null)
    {
        var path = Path.Combine(_folder, name ?? "Elvis3-WebCam-Snapshot-" + second + ".png");
        var time = new DateTime(2026, 1, 1, 10, 0, second);
        File.WriteAllBytes(path, new byte[] { 1 });
        File.SetCreationTime(path, time);
        File.SetLastWriteTime(path, time);
        return path;
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then checks once more so the result
    /// reflects the final state.
    /// </summary>
    static bool WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    /// <summary>
    /// Open must come first. The GetContent call gives the initial list that Last and LastNames
    /// read.
    /// </summary>
    void OpenAndList()
    {
        _logger.Open(_host, null);
        _logger.GetContent("root", false, true);
    }

    [Fact]
    public void OpenReportsOnlineAndListsNewFilesUntilClose()
    {
        OpenAndList();
        Assert.True(_host.Online);
        MakeSnapshot(1);
        Assert.True(WaitFor(() => _host.Last.Length == 1));

        // After Close, a new file must cause no further list within two seconds.
        _logger.Close();
        var count = _host.Lists.Count;
        MakeSnapshot(2);
        Thread.Sleep(2000);
        Assert.Equal(count, _host.Lists.Count);
    }

    [Fact]
    public void ListHoldsSnapshotFilesNewestFirst()
    {
        var older = MakeSnapshot(1);
        MakeSnapshot(3);
        MakeSnapshot(2, "Other.png");
        OpenAndList();
        // Names are file times formatted as yyyy/MM/dd HH:mm:ss, newest first. Other.png (second
        // 2) is left out.
        Assert.Equal(new[] { "2026/01/01 10:00:03", "2026/01/01 10:00:01" }, _host.LastNames);
        Assert.Equal(new Uri(older).ToString(), _host.Last[1].MetaInfo["ImageUri"]);
    }

    [Fact]
    public void ListIsTrimmedToMaximumItemsOldestFirst()
    {
        // Files are made in shuffled order. With a limit of 3, only seconds 9, 7 and 5 are listed,
        // and the files for 1, 2 and 3 are deleted from disk.
        var paths = new[] { 5, 1, 9, 3, 7, 2 }.ToDictionary(second => second, second => MakeSnapshot(second));
        _logger.MaximumItems = 3;
        OpenAndList();
        Assert.Equal(new[] { "2026/01/01 10:00:09", "2026/01/01 10:00:07", "2026/01/01 10:00:05" }, _host.LastNames);
        Assert.Equal(new[] { 5, 7, 9 }, paths.Where(p => File.Exists(p.Value)).Select(p => p.Key).OrderBy(s => s));

        // A snapshot made while a long list is trimmed is added after the trimming, so only the oldest go.
        _logger.Close();
        // The folder now holds 43 files: 5, 7, 9 and 10 to 49. A limit of 20 keeps 30 to 49.
        // Snapshot 59 then pushes out 30, leaving 31 to 49 and 59.
        foreach (var second in Enumerable.Range(10, 40))
            paths[second] = MakeSnapshot(second);
        // A second instance is used because _logger is closed. It is closed itself at the end.
        var logger = new Logger { SnapshotDirectory = _folder, MaximumItems = 20 };
        logger.Open(_host, null);
        var maker = new Thread(() => { Thread.Sleep(500); paths[59] = MakeSnapshot(59); });
        maker.Start();
        logger.GetContent("root", false, true);
        maker.Join();
        Assert.True(WaitFor(() => _host.Last.Length == 20 && _host.LastNames[0] == "2026/01/01 10:00:59"));
        Assert.Equal(Enumerable.Range(31, 19).Concat(new[] { 59 }), paths.Where(p => File.Exists(p.Value)).Select(p => p.Key).OrderBy(s => s));
        logger.Close();
    }

    [Fact]
    public void DeletedSnapshotFileLeavesList()
    {
        var deleted = MakeSnapshot(1);
        MakeSnapshot(2);
        OpenAndList();
        File.Delete(deleted);
        Assert.True(WaitFor(() => _host.Last.Length == 1));
        Assert.Equal(new[] { "2026/01/01 10:00:02" }, _host.LastNames);
    }

    [Fact]
    public void SnapshotDownloadsCameraPictureWithCredentials()
    {
        // Binding port 0 obtains a free port, which is released at once so the HttpListener can
        // take it.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        var picture = new byte[] { 137, 80, 78, 71, 42 };
        using (var camera = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic })
        {
            camera.Prefixes.Add("http://127.0.0.1:" + port + "/");
            camera.Start();
            // Answers one request only. It sends the bytes for the right Basic credentials and 403
            // otherwise, so a saved file equal to picture shows the credentials were sent.
            camera.BeginGetContext(result =>
            {
                var context = camera.EndGetContext(result);
                var identity = (HttpListenerBasicIdentity)context.User.Identity;
                if (identity.Name == "user" && identity.Password == "secret")
                    context.Response.OutputStream.Write(picture, 0, picture.Length);
                else
                    context.Response.StatusCode = 403;
                context.Response.Close();
            }, null);
            _logger.JpegUri = "http://127.0.0.1:" + port + "/cam.jpg";
            _logger.Username = "user";
            _logger.Password = "secret";
            OpenAndList();
            _logger.WriteValue("Snapshot", null, null);
        }
        // Checked without waiting, so the file must already be written when WriteValue returns.
        var file = Directory.GetFiles(_folder).Single();
        // The name carries a time of digits and hyphens, then the camera host with hyphens in
        // place of dots.
        Assert.Matches(@"Elvis3-WebCam-Snapshot-[-0-9]+-127-0-0-1\.png$", file);
        Assert.Equal(picture, File.ReadAllBytes(file));
        Assert.True(WaitFor(() => _host.Last.Any(e => e.MetaInfo["ImageUri"] == new Uri(file).ToString())));

        // With an empty JpegUri the lowercase command is still accepted, a TakeSnapshot warning is
        // logged, and no second file appears.
        _logger.JpegUri = "";
        _logger.WriteValue("snapshot", null, null);
        Assert.Contains(_host.Log, line => line.StartsWith("warn TakeSnapshot"));
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public void FilterListsSnapshotsUpToDate()
    {
        MakeSnapshot(1);
        MakeSnapshot(5);
        MakeSnapshot(3);
        OpenAndList();
        // Keeps snapshots at or before 10:00:04, so 01 and 03 remain. They are sorted here because
        // this list's order is not checked.
        _logger.WriteValue("filter", "2026/01/01 10:00:04", null);
        Assert.Equal(new[] { "2026/01/01 10:00:01", "2026/01/01 10:00:03" }, _host.LastNames.OrderBy(n => n));

        _logger.WriteValue("filter", "", null);
        Assert.Equal(new[] { "2026/01/01 10:00:05", "2026/01/01 10:00:03", "2026/01/01 10:00:01" }, _host.LastNames);

        var count = _host.Lists.Count;
        // An unparseable date produces no new list, only the logged error.
        _logger.WriteValue("filter", "no date", null);
        Assert.Equal(count, _host.Lists.Count);
        Assert.Contains("error Unable to parse 'no date'.", _host.Log);
    }
}
