using System.ComponentModel;
using System.Diagnostics;

namespace Eltatra.Core;

/// <summary>
/// The update card: finds a newer signed release on the channel's feed, downloads and stages it in
/// the background, and on request swaps it in and restarts into it.
/// </summary>
public sealed class UpdateController(string? appDirectory = null, HttpClient? http = null, string key = UpdateFeed.ProductionKey) : INotifyPropertyChanged
{
    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(4);
    readonly string appDir = appDirectory ?? AppContext.BaseDirectory;
    readonly HttpClient http = http ?? new HttpClient(new DirectFallbackHandler());
    string? staged;

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Channel { get; } = AppState.Load().Channel;
    public UpdateRelease? Ready { get; private set; }
    public string? Note { get; private set; }

    /// <summary>Cleans up what an earlier update left, then checks now and every few hours.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        UpdateInstaller.Cleanup(appDir);
        try
        {
            while (true)
            {
                await CheckAsync(ct);
                await Task.Delay(CheckEvery, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    async Task CheckAsync(CancellationToken ct)
    {
        var archive = (string?)null;
        try
        {
            var feed = await http.GetByteArrayAsync(UpdateFeed.Base + Channel + "/" + UpdateFeed.Platform + ".json", ct);
            var release = UpdateFeed.Newer(feed, UpdateFeed.BuildNumber(typeof(UpdateController).Assembly.GetName().Version!), key);
            if (release is null || release.Build == Ready?.Build) return;
            if (UpdateInstaller.Blocker(appDir) is { } blocker) { Show(null, blocker); return; }
            Directory.CreateDirectory(UpdateInstaller.Staging(appDir));
            archive = Path.Combine(UpdateInstaller.Staging(appDir), release.Build + ".zip");
            await DownloadAsync(release, archive, ct);
            if (new FileInfo(archive).Length != release.Size || UpdateFeed.Sha256Hex(archive) != release.Sha256)
                throw new WorkspaceException("更新包校验失败，已删除，稍后会重新下载。");
            staged = UpdateInstaller.Stage(archive, appDir, release.Build);
            File.Delete(archive);
            Show(release, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (archive is not null) try { File.Delete(archive); } catch { }
            // A failed network round is simply tried again at the next check.
            if (e is WorkspaceException) Show(Ready, e.Message);
        }
    }

    /// <summary>Never takes more than the signed size, whatever the server sends.</summary>
    async Task DownloadAsync(UpdateRelease release, string archive, CancellationToken ct)
    {
        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var sink = File.Create(archive);
        var buffer = new byte[1 << 20];
        long total = 0;
        for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
        {
            if ((total += read) > release.Size) throw new WorkspaceException("更新包大小与签名信息不符，已删除。");
            await sink.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    /// <summary>Apply throws with the reason when it fails; the window shows it.</summary>
    public void InstallAndRestart()
    {
        if (Ready is null || staged is null) return;
        UpdateInstaller.Apply(appDir, staged);
        // The new copy waits for this process's single-instance mutex (App.OnStartup).
        Process.Start(new ProcessStartInfo(Path.Combine(appDir, "EltatraPuhuiAI.exe"), "--after-update") { WorkingDirectory = appDir });
    }

    void Show(UpdateRelease? ready, string? note)
    {
        Ready = ready;
        Note = note;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
