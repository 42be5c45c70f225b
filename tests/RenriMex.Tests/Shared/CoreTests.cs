/*
 * Tests shared core services: the resumable downloader against a local HTTP server, the backup
 * rules, guards on paths and archive entries, log level filtering, the manifest readers, the
 * download outcome's text, the diagnostics report, command-line parsing, and JSON converters for
 * engine value types. LocalServer and TempDir come from the test support namespace. The servers
 * record each request, so tests can check headers such as User-Agent and Range after a call
 * returns.
 */
using System.Net;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;
using RenriMex.Shared.Integration;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Shared;

public class DownloaderTests
{
    /// <summary>
    /// Three hundred thousand bytes in a repeating pattern, so a byte written at the wrong offset
    /// would fail the comparison, and a 100,000-byte cut still leaves a remainder to fetch.
    /// </summary>
    static readonly byte[] Payload = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public void DownloadsAWholeFileAndReportsTheOutcome()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(ctx => LocalServer.Send(ctx, Payload));
        DownloadOutcome? outcome = null;
        double lastFraction = 0;
        // Download returns the number of bytes written; the last progress fraction is 1.0 and
        // onFinished receives the outcome.
        long n = AshDownloader.Download(server.Url + "whole.zip", dir["out/whole.zip"], "whole", "RenriMexTests/1.0",
            onFraction: f => lastFraction = f, onFinished: o => outcome = o);
        Assert.Equal(Payload.Length, n);
        Assert.Equal(Payload, File.ReadAllBytes(dir["out/whole.zip"]));
        Assert.True(outcome!.Success);
        Assert.Equal(1, outcome.AttemptsUsed);
        Assert.Equal(1.0, lastFraction);
        Assert.Contains("RenriMexTests/1.0", server.Requests[0].UserAgent);
    }

    [Fact]
    public void ResumesACutTransferWithARangeRequest()
    {
        using var dir = new TempDir();
        int calls = 0;
        using var server = new LocalServer(async ctx =>
        {
            // Interlocked keeps the call count correct if the server handles requests on different
            // threads.
            if (Interlocked.Increment(ref calls) == 1)
            {
                // Promise everything, send the first 100,000 bytes, then drop the connection.
                ctx.Response.ContentLength64 = Payload.Length;
                await ctx.Response.OutputStream.WriteAsync(Payload.AsMemory(0, 100_000));
                await ctx.Response.OutputStream.FlushAsync();
                // Aborting after the flush makes the client see a body shorter than the promised
                // length.
                ctx.Response.Abort();
                return;
            }
            var range = ctx.Request.Headers["Range"]!;
            // The header "bytes=N-" is parsed to N; for example "bytes=100000-" gives 100000.
            long from = long.Parse(range["bytes=".Length..].TrimEnd('-'));
            ctx.Response.StatusCode = 206;
            ctx.Response.Headers["Content-Range"] = $"bytes {from}-{Payload.Length - 1}/{Payload.Length}";
            // The reply is a 206 carrying only the rest of the file: for an offset of 100,000 that
            // is 200,000 bytes.
            ctx.Response.ContentLength64 = Payload.Length - from;
            await ctx.Response.OutputStream.WriteAsync(Payload.AsMemory((int)from));
        });
        DownloadOutcome? outcome = null;
        AshDownloader.Download(server.Url + "resume.zip", dir["resume.zip"], "resume", "ua", onFinished: o => outcome = o);
        Assert.Equal(Payload, File.ReadAllBytes(dir["resume.zip"]));
        Assert.StartsWith("bytes=", server.Requests[1].Headers["Range"]);
        // The retry asked for a nonzero offset, so it resumed rather than restarted.
        Assert.NotEqual("bytes=0-", server.Requests[1].Headers["Range"]);
        Assert.Equal(2, outcome!.AttemptsUsed);
        // Both attempts moved bytes, so both count as productive.
        Assert.Equal(2, outcome.ProductiveAttempts);
    }

    [Fact]
    public void GivesUpWithAnIOExceptionWhenNothingArrives()
    {
        using var dir = new TempDir();
        // Promises 1000 bytes and aborts before sending any, so every attempt moves zero bytes.
        using var server = new LocalServer(ctx => { ctx.Response.ContentLength64 = 1000; ctx.Response.Abort(); return Task.CompletedTask; });
        DownloadOutcome? outcome = null;
        Assert.ThrowsAny<IOException>(() => AshDownloader.Download(server.Url + "dead.zip", dir["dead.zip"], "dead", "ua", onFinished: o => outcome = o));
        // After giving up, no partial file is left behind.
        Assert.False(File.Exists(dir["dead.zip"]));
        Assert.False(outcome!.Success);
        Assert.Contains("moved zero bytes", outcome.StopReason);
    }
}

public class CoreRuleTests
{
    [Fact]
    public void BackupPreservesOnceAndRestores()
    {
        using var dir = new TempDir();
        string file = dir.Write("mod.json", "original");
        // Tracking of which files were preserved is per session and static, so it is reset first.
        AshBackup.ResetSession();
        Assert.True(AshBackup.Preserve(file));
        File.WriteAllText(file, "first edit");
        Assert.False(AshBackup.Preserve(file));               // once per session: the backup keeps the original
        File.WriteAllText(file, "second edit");
        Assert.True(AshBackup.Exists(file));
        // Restore returns how many files it restored; the path that was never backed up is
        // skipped, giving 1.
        Assert.Equal(1, AshBackup.Restore(new[] { file, dir["never-backed-up.json"] }));
        Assert.Equal("original", File.ReadAllText(file));
        // A file that does not exist cannot be preserved.
        Assert.False(AshBackup.Preserve(dir["missing.json"]));
    }

    /// <summary>
    /// Only a plain path inside the archive root is accepted; parent traversal, rooted and drive
    /// paths, home-relative paths and the empty string are all rejected.
    /// </summary>
    [Theory]
    [InlineData("mods/a/mod.json", true)]
    [InlineData("../escape.txt", false)]
    [InlineData("a/../../escape.txt", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:\\Windows\\x.dll", false)]
    [InlineData("~/home.txt", false)]
    [InlineData("", false)]
    public void ArchiveEntriesMustStayRelative(string entry, bool safe) => Assert.Equal(safe, AshSecure.IsSafeRelativeEntry(entry));

    [Fact]
    public void PathsResolveOnlyInsideTheRoot()
    {
        using var dir = new TempDir();
        Assert.True(AshSecure.TryResolveWithin(dir.Path, "a/b.txt", out var full));
        Assert.Equal(Path.Combine(dir.Path, "a", "b.txt"), full);
        // A path that escapes the root yields an empty string instead of a path.
        Assert.Equal("", AshSecure.ResolveWithinOrEmpty(dir.Path, "../x"));
        // Judging by these two cases, names are trimmed and lowercased, separators and punctuation
        // become underscores or are dropped, and a name with nothing left falls back to "mod".
        Assert.Equal("my_cool_mod", AshSecure.SafeFileName("  My Cool/Mod!! "));
        Assert.Equal("mod", AshSecure.SafeFileName("!!!"));
        Assert.Equal("&lt;b&gt; &amp; &quot;q&quot;", AshSecure.HtmlEscape("<b> & \"q\""));
    }

    [Fact]
    public void LogDropsEntriesBelowTheMinimumAndRaisesTheRest()
    {
        var seen = new List<LogEntry>();
        void Sink(LogEntry e) => seen.Add(e);
        // The handler and the minimum level are both static, so the finally block restores them
        // even if logging throws.
        AshLog.EntryLogged += Sink;
        var before = AshLog.MinimumLevel;
        try
        {
            AshLog.MinimumLevel = LogLevel.Warning;
            AshLog.Info("test", "dropped");
            AshLog.Warning("test", "kept");
            AshLog.Exception("test", "boom", new InvalidOperationException("bad"));
        }
        finally { AshLog.MinimumLevel = before; AshLog.EntryLogged -= Sink; }
        // Info falls below the Warning minimum and is dropped; Exception is logged at Error.
        Assert.Equal(new[] { LogLevel.Warning, LogLevel.Error }, seen.Select(e => e.Level));
        Assert.Equal("boom — InvalidOperationException: bad", seen[1].Message);
        Assert.True(LogLevel.Debug < LogLevel.Info && LogLevel.Info < LogLevel.Warning && LogLevel.Warning < LogLevel.Error);
    }

    [Fact]
    public void ReadersReportMissingMalformedAndIncompleteFiles()
    {
        using var dir = new TempDir();
        // LoadResult carries Ok, Value, Error and Warnings; a missing file and malformed JSON both
        // come back as not Ok rather than throwing.
        var ok = AssetIndexReader.Read(dir.Write("assets.index.json", "{\"mod\":\"m\",\"assets\":[{\"name\":\"rock\",\"output\":\"rock.glb\",\"lods\":[{\"ratio\":0.5,\"file\":\"rock_1.glb\"}]}]}"));
        Assert.True(ok.Ok);
        Assert.Equal(0.5f, ok.Value!.Assets[0].Lods[0].Ratio);
        Assert.False(AssetIndexReader.Read(dir["nope.json"]).Ok);
        Assert.False(AssetIndexReader.Read(dir.Write("bad.json", "{ not json")).Ok);

        var tool = ToolManifestReader.Read(dir.Write("tool_manifest.json", "{\"id\":\"renrimex_crucible\",\"launch\":{\"exportedExecutable\":\"build/c.exe\"}}"));
        Assert.True(tool.Ok);
        Assert.False(tool.HasWarnings);
        Assert.Equal("build/c.exe", tool.Value!.Launch!.ExportedExecutable);
        var noId = ToolManifestReader.Read(dir.Write("t2.json", "{\"launch\":{}}"));
        Assert.Equal("Manifest is missing required 'id'.", noId.Error);
        Assert.Equal(new[] { "careful" }, LoadResult<int>.Success(1, "careful").Warnings);
        // A blank warning string is not kept.
        Assert.Empty(LoadResult<int>.Success(1, " ").Warnings);
    }

    [Fact]
    public void DownloadOutcomeReadsInAnErrorMessage()
    {
        // A total of -1 is shown as "unknown" and the stop reason is appended after a semicolon.
        var o = new DownloadOutcome(false, 10, -1, 3, 0, TimeSpan.FromSeconds(2), "3 consecutive attempts moved zero bytes");
        Assert.Equal("incomplete: 10 of unknown bytes after 3 attempt(s) (0 productive) in 2s; 3 consecutive attempts moved zero bytes", o.ToString());
    }
}

public class DiagnosticsTests
{
    [Fact]
    public async Task RunReportsFeedTraceExtraChecksAndRecentLog()
    {
        // The trace path answers with a plain-text key=value body; every other path, including the
        // update feed, gets a 404.
        using var server = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath.EndsWith("/cdn-cgi/trace")
            ? LocalServer.Send(ctx, "fl=1\nip=203.0.113.77\nloc=NZ\n"u8.ToArray(), 200, "text/plain")
            : LocalServer.Send(ctx, Array.Empty<byte>(), 404));
        // Installing the buffer lets the report include recent log lines such as the warning
        // below.
        AshLogBuffer.Install();
        AshLog.Warning("hub", "a warning worth reading");
        var report = await AshDiagnostics.RunAsync(new DiagnosticsContext
        {
            AppId = "hub", AppDisplayName = "Hub", AppVersion = "1.2", FeedBaseUrl = server.Url, ClientUserAgent = "HubTests/1",
            ExecutablePath = "/opt/hub/hub", HubLaunched = true, ExtraSectionTitle = "Mods",
            ExtraChecks = () => new[] { new DiagItem("mods folder", DiagStatus.Ok, "3 mods") },
        });
        string text = report.ToPlainText();
        Assert.Contains("[ !! ] update feed: 404", text);
        // Only the first two parts of the IP survive in the report; the full value must not appear
        // anywhere.
        Assert.Contains("ip (masked): 203.0.x.x", text);
        Assert.DoesNotContain("203.0.113.77", text);
        Assert.Contains("region: NZ", text);
        Assert.Contains("## Mods", text);
        Assert.Contains("[ OK ] mods folder: 3 mods", text);
        Assert.Contains("a warning worth reading", text);
        // A 404 feed is a warning rather than a failure, so Warn is the worst status in the
        // Network section.
        Assert.Equal(DiagStatus.Warn, report.Sections.Single(s => s.Title == "Network").Worst);
        Assert.All(server.Requests, r => Assert.Equal("HubTests/1", r.UserAgent));
        // The first request goes to the hub's stable setup file under the feed base URL.
        Assert.EndsWith("/hub/RenriMex.hub-stable-Setup.exe", server.Requests[0].Url!.AbsolutePath);
    }

    [Fact]
    public async Task UnreachableFeedAndFailingChecksAreReportedNotThrown()
    {
        // Port 1 on loopback is unreachable, and the throwing ExtraChecks becomes a failed item
        // instead of an exception.
        var report = await AshDiagnostics.RunAsync(new DiagnosticsContext
        {
            FeedBaseUrl = "http://127.0.0.1:1", ExtraChecks = () => throw new InvalidOperationException("no mods root"),
        });
        string text = report.ToPlainText();
        Assert.Contains("[ XX ] update feed: unreachable", text);
        Assert.Contains("[ XX ] checks: could not run: no mods root", text);
        // Either failure is enough to make the overall status Fail.
        Assert.Equal(DiagStatus.Fail, report.Overall);
    }
}

public class ContractsTests
{
    [Fact]
    public void CliArgsReadTheUserArgsAfterTheSeparator()
    {
        // Only arguments after "--" count. Matching is case-insensitive, "=" and space forms both
        // work, quotes are stripped, and the --mod before the separator is ignored.
        Godot.Host.Host.SetCommandLine(new[] { "game.dll", "--mod", "ignored", "--", "--MOD=\"/m/a\"", "--agents", "0", "--debug-port=6006", "--scene", "'lvl'" });
        try
        {
            Assert.Equal("/m/a", CliArgs.GetModPath());
            Assert.Equal("lvl", CliArgs.GetScene());
            Assert.Equal(1, CliArgs.GetAgents());          // must be > 0
            Assert.Equal(6006, CliArgs.GetDebugPort());
            Assert.Null(CliArgs.GetBehavior());
        }
        finally { Godot.Host.Host.SetCommandLine(Array.Empty<string>()); }
    }

    [Fact]
    public void GodotJsonRoundTripsEngineValues()
    {
        // Install adds the converters to the given options and returns them for use by the
        // serializer.
        var o = GodotJson.Install(new System.Text.Json.JsonSerializerOptions());
        var v = new { P = new Godot.Vector3(1, 2.5f, -3), C = new Godot.Color(1, 0, 0, 0.5f), Q = new Godot.Quaternion(0, 0, 0, 1), I = new Godot.Vector3I(1, 2, 3), U = new Godot.Vector2(4, 5) };
        string json = System.Text.Json.JsonSerializer.Serialize(v, o);
        var back = System.Text.Json.JsonSerializer.Deserialize<Holder>(json, o)!;
        Assert.Equal(v.P, back.P);
        // Colours are compared through ToHtml, and only the quaternion's W is checked.
        Assert.Equal(v.C.ToHtml(), back.C.ToHtml());
        Assert.Equal(v.Q.W, back.Q.W);
        Assert.Equal(v.I, back.I);
        Assert.Equal(v.U, back.U);
        // An array is not read as a Vector3, so P keeps its default value.
        Assert.Equal(default, System.Text.Json.JsonSerializer.Deserialize<Holder>("{\"P\":[1,2,3]}", o)!.P);
    }

    /// <summary>
    /// A named target type is needed because the anonymous object used for serializing cannot be
    /// deserialized into.
    /// </summary>
    public sealed class Holder
    {
        public Godot.Vector3 P { get; set; }
        public Godot.Color C { get; set; }
        public Godot.Quaternion Q { get; set; }
        public Godot.Vector3I I { get; set; }
        public Godot.Vector2 U { get; set; }
    }
}
