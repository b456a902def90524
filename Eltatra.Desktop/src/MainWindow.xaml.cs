/*
 * Builds the desktop window that drives a local Linux virtual machine through VmController, a
 * licence through LicenseService and client self-updates through UpdateController. Each controller
 * raises PropertyChanged, possibly off the UI thread; every notification is marshalled to the
 * dispatcher and ends in Refresh, which rebuilds all control states from scratch. Button handlers
 * call into the controllers and rely on that refresh rather than updating controls themselves. The
 * downloadStatus field and the lifetime token are shared across the flows. A template download
 * locks setup while it runs, and closing the window or installing an update cancels background
 * work.
 */
namespace Eltatra.Desktop;

using Eltatra.Core;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Threading;

// MainWindow.xaml.cs — code-behind, bind to VmController and LicenseService.
public partial class MainWindow : Window {
    readonly VmController vm;
    readonly LicenseService license;
    readonly UpdateController updater = new();
    /// <summary>
    /// Cancelled when the window closes with the VM stopped or when an update is installed. This
    /// stops the update loop, the licence loop and any template download.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly string version;
    /// <summary>
    /// Build number of the last update that was auto-prompted, so each build opens the install
    /// dialog at most once.
    /// </summary>
    int promptedBuild;
    readonly AppState appState;
    System.Windows.Forms.NotifyIcon? tray;
    /// <summary>
    /// hiddenThisRun marks that the window was auto-hidden for the current VM run. trayTipShown
    /// limits the tray balloon to once per window lifetime.
    /// </summary>
    bool hiddenThisRun, trayTipShown;
    /// <summary>
    /// Non-null only while a template download runs. It replaces the status text and disables
    /// setup, Start and the password button.
    /// </summary>
    string? downloadStatus;
    public MainWindow() {
        InitializeComponent();
        // Drops build metadata after '+', so "1.2.3+abc" becomes "1.2.3". Falls back to "0.1.0"
        // when the attribute is absent.
        version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ?? "0.1.0";
        vm = new(AppContext.BaseDirectory, null, "gtk,zoom-to-fit=on,window-close=off,show-menubar=off");
        license = new(new DpapiCredentialStore(), version, null, "-QmA7webzgiSuWjC5YbVRXqeSkB5npuNsMqHIogDAo7", "https://service.example");
        // The VM side may ask for node configuration from any thread. Dispatcher.Invoke starts the
        // licence fetch on the UI thread and hands back its Task.
        vm.NodeProvider = key => Dispatcher.Invoke(() => license.FetchNodeConfigurationAsync(key));
        // BeginInvoke queues Refresh instead of running it inline, so notifications raised on
        // worker threads never touch controls directly.
        vm.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(Refresh);
        license.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(Refresh);
        updater.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(Refresh);
        Closing += OnClosing;
        Closed += (_, _) => tray?.Dispose();
        appState = AppState.Load();
        (appState.HideToTray ? AfterTray : AfterMinimize).IsChecked = true;
        // A second subscription, separate from Refresh, that handles the auto-hide and restore
        // behaviour in FollowVm.
        vm.PropertyChanged += (_, e) => Dispatcher.BeginInvoke(() => FollowVm(e.PropertyName));
        // The update loop is started but not awaited, so it runs alongside the awaited licence
        // loop. Both stop when lifetime is cancelled.
        Loaded += async (_, _) => { Refresh(); updater.RunAsync(lifetime.Token); await license.RunAsync(lifetime.Token); };
    }
    /// <summary>
    /// Resource and source settings are locked while the VM runs, while it is busy, or during a
    /// template download.
    /// </summary>
    bool SetupDisabled => vm.Active || vm.Busy || downloadStatus != null;
    /// <summary>
    /// Idempotent full redraw: every visible state is derived from the current vm, license and
    /// updater values, so calling it extra times is harmless.
    /// </summary>
    void Refresh() {
        VersionText.Text = "v" + version;
        StatusText.Text = downloadStatus ?? vm.Status;
        StatusDot.Fill = vm.Active ? Brushes.LimeGreen : new SolidColorBrush(Color.FromRgb(156, 163, 175));
        StatusPill.ToolTip = "工作台目录：" + vm.WorkspaceDirectory;
        var s = vm.Settings;
        CpuText.Text = $"CPU　{s.Cpus} 核";
        MemText.Text = $"内存　{s.MemoryGiB} GB";
        DiskText.Text = $"磁盘　{s.DiskGiB} GB";
        ResourceCard.IsEnabled = !SetupDisabled;
        // Disk size can only be chosen before the disk file exists.
        DiskRow.IsEnabled = !vm.DiskExists;
        SourceCard.IsEnabled = !SetupDisabled;
        // Unlike SetupDisabled, sharing stays editable during a template download.
        ShareCard.IsEnabled = !vm.Active && !vm.Busy;
        SharedRow.Visibility = s.SharedFolder == null ? Visibility.Collapsed : Visibility.Visible;
        ChooseShareButton.Visibility = s.SharedFolder == null ? Visibility.Visible : Visibility.Collapsed;
        SharedText.Text = s.SharedFolder == null ? "" : "📁 " + Path.GetFileName(Path.TrimEndingDirectorySeparator(s.SharedFolder));
        SharedText.ToolTip = s.SharedFolder;
        SharedReadOnlyBox.IsChecked = s.SharedReadOnly == true;
        MicrophoneBox.IsChecked = s.Microphone == true;
        IsoRow.Visibility = vm.Installer == null ? Visibility.Collapsed : Visibility.Visible;
        IsoHint.Visibility = vm.Installer == null ? Visibility.Visible : Visibility.Collapsed;
        IsoText.Text = vm.Installer == null ? "" : "💿 " + Path.GetFileName(vm.Installer);
        LicenseStatus.Text = license.Status;
        var claims = license.Claims;
        if (claims != null) {
            LicensedPanel.Visibility = Visibility.Visible; ActivatePanel.Visibility = Visibility.Collapsed;
            // Licence timestamps are Unix seconds, shown in local time.
            LicenseExpiry.Text = "许可到期：" + DateTimeOffset.FromUnixTimeSeconds(claims.ExpLicense).LocalDateTime.ToString("yyyy/M/d");
            // A live network description from the VM takes precedence. Otherwise the assigned node
            // is shown as not yet connected, and an empty result hides the line.
            LicenseNode.Text = vm.Network ?? (claims.Node == null ? "" : "分配节点：" + claims.Node + "（尚未连接）");
            LicenseNode.Visibility = LicenseNode.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            LicenseOffline.Text = "离线有效至：" + DateTimeOffset.FromUnixTimeSeconds(claims.Exp).LocalDateTime.ToString("yyyy/M/d HH:mm");
            RefreshButton.IsEnabled = !license.Busy;
            UnbindButton.IsEnabled = !license.Busy && !vm.Active;
        } else {
            LicensedPanel.Visibility = Visibility.Collapsed; ActivatePanel.Visibility = Visibility.Visible;
            ActivateButton.Content = license.Busy ? "正在连接…" : "激活"; ActivateButton.IsEnabled = !license.Busy;
        }
        LicenseMessage.Text = license.Message ?? ""; LicenseMessage.Visibility = license.Message == null ? Visibility.Collapsed : Visibility.Visible;
        // Starting requires an idle VM and licence service, CanStart from the licence, and no
        // download in progress.
        StartButton.IsEnabled = !vm.Active && !vm.Busy && !license.Busy && license.CanStart && downloadStatus == null;
        ShutdownButton.IsEnabled = vm.Active && !vm.Busy; ForceButton.IsEnabled = vm.Active && !vm.Busy;
        HeroText.Text = vm.Active ? "工作台正在独立窗口「TorvaDex」中运行。\n在 Linux 中关机，或点击左侧「正常关机」。"
            : "你的本地 AI 工作台：独立 Linux 桌面，预装 Claude Code。\n配置资源后点击「启动工作台」，所有文件都保存在这台电脑上。";
        RefreshUpdate();
        RefreshPassword();
        ErrorText.Text = vm.Error ?? ""; ErrorText.Visibility = vm.Error == null ? Visibility.Collapsed : Visibility.Visible;
        // The log is only reassigned when it changed, so ScrollToEnd does not yank the view on
        // unrelated refreshes. An empty log shows a placeholder.
        if (LogText.Text != vm.Log) { LogText.Text = vm.Log.Length == 0 ? "暂无日志" : vm.Log; LogText.ScrollToEnd(); }
    }
    void RefreshUpdate() {
        var r = updater.Ready;
        // The card also shows with no ready update when the updater has a note to display.
        UpdateCard.Visibility = r == null && updater.Note == null ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.Visibility = r == null ? Visibility.Collapsed : Visibility.Visible;
        if (r == null) { UpdateTitle.Text = "客户端更新"; UpdateHint.Text = updater.Note ?? ""; }
        else {
            UpdateTitle.Text = "新版本 " + r.Version + " 已准备好";
            UpdateHint.Text = (vm.Active || vm.Busy ? "工作台关机后可以更新。" : "只更新本程序，工作台、Linux 里的文件和激活信息都不受影响。")
                + (string.IsNullOrWhiteSpace(r.Notes) ? "" : "\n" + r.Notes);
            UpdateButton.IsEnabled = !vm.Active && !vm.Busy;
            // Auto-prompts only when the VM is idle and this window is the active one, and only
            // once per build. BeginInvoke lets the modal dialog open after Refresh returns instead
            // of inside it.
            if (!vm.Active && !vm.Busy && promptedBuild != r.Build && IsActive) {
                promptedBuild = r.Build; Dispatcher.BeginInvoke(() => InstallUpdate(this, new RoutedEventArgs()));
            }
        }
    }
    void InstallUpdate(object s, RoutedEventArgs e) {
        // Conditions are re-checked because the VM may have started between queuing the prompt and
        // running it.
        if (updater.Ready is not { } r || vm.Active || vm.Busy) return;
        if (MessageBox.Show(this, "移润普惠AI 新版本 " + r.Version + " 已下载好。\n\n现在重启客户端完成更新吗？只更新本程序，工作台、Linux 里的文件和激活信息都不受影响。",
            "客户端更新", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // After a successful install hand-off, background work is cancelled and the app exits. On
        // failure it keeps running and shows the error.
        try { updater.InstallAndRestart(); lifetime.Cancel(); Application.Current.Shutdown(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "更新未完成", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    void RefreshPassword() {
        PasswordCard.Visibility = vm.PasswordSupported ? Visibility.Visible : Visibility.Collapsed;
        if (!vm.PasswordSupported) return;
        var state = vm.Password;
        // Three states: not set, applied by Linux, or submitted and waiting. The waiting state
        // reads differently depending on whether the VM is running.
        PasswordStatus.Text = state == null ? "尚未设置：启动前必须设置。"
            : state.Applied ? "已设置。忘记了可以在这里重新设置。"
            : vm.Active ? "已提交，等待 Linux 应用…" : "已设置，下次启动时生效。";
        PasswordStatus.Foreground = state == null ? Brushes.Firebrick : (Brush)FindResource("Muted");
        PasswordButton.Content = state == null ? "设置系统密码" : "修改系统密码";
        PasswordButton.IsEnabled = !vm.Busy && downloadStatus == null;
    }
    /// <summary>
    /// Returns true only when the dialog is confirmed and SetPassword succeeds. Failures go to the
    /// VM error report, and the UI refreshes either way.
    /// </summary>
    bool AskLinuxPassword(bool required) {
        var dialog = new PasswordDialog(this, required, vm.Active);
        if (dialog.ShowDialog() != true || dialog.Password == null) return false;
        try { vm.SetPassword(dialog.Password); return true; }
        catch (Exception e) { vm.Report(e); return false; }
        finally { Refresh(); }
    }
    void SetLinuxPassword(object s, RoutedEventArgs e) => AskLinuxPassword(vm.NeedsPassword);
    /// <summary>
    /// Mutates the live settings object in place, then notifies so listeners see the change. It
    /// does nothing while setup is locked.
    /// </summary>
    void Step(Action<VmSettings> change) { if (SetupDisabled) return; change(vm.Settings); vm.NotifySettingsChanged(); }
    void CpuUp(object s, RoutedEventArgs e) => Step(x => x.Cpus = Math.Min(VmController.CpuLimit, x.Cpus + 1));
    void CpuDown(object s, RoutedEventArgs e) => Step(x => x.Cpus = Math.Max(1, x.Cpus - 1));
    /// <summary>
    /// The upper bound is at least 2, so a MemoryLimit below 2 cannot push it under the lower
    /// bound.
    /// </summary>
    void MemUp(object s, RoutedEventArgs e) => Step(x => x.MemoryGiB = Math.Min(Math.Max(2, VmController.MemoryLimit), x.MemoryGiB + 1));
    void MemDown(object s, RoutedEventArgs e) => Step(x => x.MemoryGiB = Math.Max(2, x.MemoryGiB - 1));
    /// <summary>
    /// Steps of 10 GiB, clamped to 20–512. For example, 505 + 10 gives 512.
    /// </summary>
    void DiskUp(object s, RoutedEventArgs e) { if (!vm.DiskExists) Step(x => x.DiskGiB = Math.Min(512, x.DiskGiB + 10)); }
    void DiskDown(object s, RoutedEventArgs e) { if (!vm.DiskExists) Step(x => x.DiskGiB = Math.Max(20, x.DiskGiB - 10)); }
    /// <summary>
    /// Chooses a template source, then a destination, optionally downloads, then imports.
    /// Cancelling any dialog aborts without side effects.
    /// </summary>
    async void ImportTemplate(object s, RoutedEventArgs e) {
        if (SetupDisabled) return;
        string? templateFolder = null;
        var download = false;
        var bundled = Path.Combine(AppContext.BaseDirectory, "template");
        // A bundled template is used only when both the manifest and the disk image are present
        // next to the program.
        if (File.Exists(Path.Combine(bundled, "manifest.json")) && File.Exists(Path.Combine(bundled, "disk.raw.gz"))) {
            templateFolder = bundled;
            vm.Record("使用安装包自带的预装模板：" + bundled);
        } else {
            var choice = MessageBox.Show(this,
                "导入预装系统（中文 Linux 桌面 + Claude）。\n\n"
                + "「是」：自动下载（约 4 GB，网络中断后会自动续传，下载完自动导入）\n"
                + "「否」：选择已经下载好的 manifest.json",
                "导入预装模板", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (choice == MessageBoxResult.Cancel) return;
            if (choice == MessageBoxResult.Yes) download = true;
            else {
                var dialog = new OpenFileDialog {
                    Title = "选择模板文件夹里的 manifest.json（同一文件夹中需有 disk.raw.gz）",
                    Filter = "模板清单 (manifest.json)|manifest.json|所有文件 (*.*)|*.*", CheckFileExists = true
                };
                if (dialog.ShowDialog(this) != true) return;
                templateFolder = Path.GetDirectoryName(dialog.FileName);
            }
        }
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = "选择保存工作台的位置（会在其中新建文件夹，不覆盖原环境；该盘至少 25 GB 可用）" };
        if (picker.ShowDialog(this) != true) return;
        var destination = Path.Combine(picker.FolderName, "移润普惠AI-工作台");
        // Never reuses an existing path: tries the base name, then suffixes -2, -3 and so on until
        // neither a folder nor a file has that name.
        for (var i = 2; Directory.Exists(destination) || File.Exists(destination); i++)
            destination = Path.Combine(picker.FolderName, $"移润普惠AI-工作台-{i}");
        string? downloadFolder = null;
        if (download) {
            // A fixed download folder under the chosen parent lets a later import of the same
            // location resume the partial file.
            downloadFolder = Path.Combine(picker.FolderName, ".eltatra-template-download");
            templateFolder = await DownloadTemplateAsync(downloadFolder);
            if (templateFolder == null) return;
        }
        int last = -1;
        // Progress callbacks arrive on the UI thread, and the status text is rewritten only when
        // the whole percentage changes.
        var progress = new Progress<double>(p => { var v = (int)(p * 100); if (v != last) { last = v; StatusText.Text = $"正在导入模板… {v}%"; } });
        await vm.ImportTemplateAsync(templateFolder, destination, progress);
        // Import failure is detected by the VM's status text, so this string must match what the
        // controller sets.
        if (vm.Status == "导入未完成")
            MessageBox.Show(this, vm.Error ?? "导入未完成。", "模板导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        else if (vm.NeedsPassword && !AskLinuxPassword(true))
            vm.Record("还没有设置 Linux 系统密码：启动工作台前会再提示。");
        // The downloaded template is deleted only after a successful import. Deletion errors are
        // swallowed.
        if (vm.Status != "导入未完成" && downloadFolder != null) {
            try { Directory.Delete(downloadFolder, true); vm.Record("导入完成，已删除下载的模板文件。"); } catch { }
        } else if (vm.Status != "导入未完成" && templateFolder == bundled) {
            vm.Record("导入完成。程序文件夹里的 template 文件夹（约 4 GB）现在可以删除。");
        }
    }
    /// <summary>
    /// Returns the folder holding the verified template, or null after cancellation or a reported
    /// failure. downloadStatus locks the UI for the whole call.
    /// </summary>
    async Task<string?> DownloadTemplateAsync(string folder) {
        downloadStatus = "正在获取模板信息…";
        Refresh();
        try {
            // Infinite client timeout so the multi-gigabyte transfer is not cut off. Only the feed
            // request gets its own 60-second limit, linked to lifetime.
            using var http = new HttpClient(new DirectFallbackHandler()) { Timeout = Timeout.InfiniteTimeSpan };
            using var feedReq = new HttpRequestMessage(HttpMethod.Get, TemplateFeed.Url(updater.Channel));
            feedReq.Headers.CacheControl = new() { NoCache = true };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            using var feedRes = await http.SendAsync(feedReq, timeout.Token);
            if (!feedRes.IsSuccessStatusCode) throw new WorkspaceException("暂时拿不到模板信息（HTTP " + (int)feedRes.StatusCode + "），请稍后再试。");
            // The feed bytes are parsed together with the production key.
            var release = TemplateFeed.Parse(await feedRes.Content.ReadAsByteArrayAsync(timeout.Token), UpdateFeed.ProductionKey);
            var root = Path.GetPathRoot(Path.GetFullPath(folder))!;
            long have = File.Exists(Path.Combine(folder, TemplateDownloader.PartName)) ? new FileInfo(Path.Combine(folder, TemplateDownloader.PartName)).Length : 0;
            // Remaining download plus 22 GiB of headroom for the import. For example, a 4 GiB
            // template with 1 GiB already on disk needs 3 + 22 = 25 GiB free.
            long need = release.Size - have + (22L << 30);
            if (new DriveInfo(root).AvailableFreeSpace < need)
                throw new WorkspaceException($"{root} 可用空间不足：下载并导入约需要 {need >> 30} GB。请换一个盘。");
            vm.Record($"开始下载预装模板 {release.Version}（{release.Size >> 20} MB），中断后再次导入会接着下载。");
            // Speed counts only bytes fetched in this session (startDone = have), so a resumed
            // partial file does not inflate it.
            var started = DateTime.UtcNow; long startDone = have;
            var progress = new Progress<(long Done, long Total)>(p => {
                // Elapsed time is floored at one second to avoid dividing by zero. With no speed
                // yet, the remaining time shows as zero.
                var seconds = Math.Max(1, (DateTime.UtcNow - started).TotalSeconds);
                var speed = (p.Done - startDone) / seconds;
                var remaining = speed > 0 ? TimeSpan.FromSeconds((p.Total - p.Done) / speed) : TimeSpan.Zero;
                downloadStatus = $"正在下载模板 {p.Done * 100 / p.Total}%（{p.Done / 1.073741824e9:0.0}/{p.Total / 1.073741824e9:0.0} GB，{speed / Math.Pow(2, 20):0.0} MB/s，约 {(int)remaining.TotalMinutes} 分钟）";
                StatusText.Text = downloadStatus;
            });
            await TemplateDownloader.DownloadAsync(http, release, folder, progress, lifetime.Token, 30);
            vm.Record("模板下载完成并已校验。");
            return folder;
        } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) {
            return null;
        } catch (Exception e) {
            // WorkspaceException messages are already user-facing. Other errors get a prefix and a
            // resume hint, and the log copy is flattened to one line.
            var message = e is WorkspaceException ? e.Message : "模板下载失败：" + e.Message + "\n再次点「导入预装模板…」会接着下载。";
            vm.Record(message.Replace("\n", " "));
            MessageBox.Show(this, message, "模板下载未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        finally { downloadStatus = null; Refresh(); }
    }
    void OpenWorkspace(object s, RoutedEventArgs e) {
        var d = new OpenFolderDialog { Title = "打开已导入的工作空间目录" };
        if (d.ShowDialog(this) == true) vm.OpenWorkspace(d.FolderName);
    }
    void ChooseIso(object s, RoutedEventArgs e) {
        var d = new OpenFileDialog { Title = "选择 x86_64（AMD64）Linux 安装 ISO", Filter = "ISO 镜像 (*.iso)|*.iso" };
        if (d.ShowDialog(this) == true) vm.ChooseInstaller(d.FileName);
    }
    void EjectIso(object s, RoutedEventArgs e) => vm.Installer = null;
    /// <summary>
    /// Hands the PasswordBox contents to the service, and clears the box only if the service
    /// emptied the code.
    /// </summary>
    async void Activate(object s, RoutedEventArgs e) { license.ActivationCode = CodeBox.Password; await license.ActivateAsync(); if (license.ActivationCode.Length == 0) CodeBox.Clear(); }
    async void RefreshLicense(object s, RoutedEventArgs e) { await license.RefreshAsync(); }
    async void Unbind(object s, RoutedEventArgs e) {
        if (MessageBox.Show(this, "解绑会释放本机授权名额。虚拟机文件会保留。", "解绑本机", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) await license.DeactivateAsync();
    }
    async void Start(object s, RoutedEventArgs e) {
        if (vm.NeedsPassword && !AskLinuxPassword(true)) return;
        // The password is checked first, then the licence is refreshed, and the VM starts only if
        // the refreshed licence still allows it.
        await license.RefreshAsync(); if (license.CanStart) await vm.StartAsync();
    }
    async void Shutdown(object s, RoutedEventArgs e) => await vm.ShutdownAsync();
    async void ForceStop(object s, RoutedEventArgs e) {
        if (MessageBox.Show(this, "强制停止可能丢失客户机未保存的数据。", "强制停止", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) await vm.ForceStopAsync();
    }
    void ChooseSharedFolder(object s, RoutedEventArgs e) {
        var d = new OpenFolderDialog { Title = "选择要与虚拟机共享的文件夹" };
        if (vm.Settings.SharedFolder is { } current && Directory.Exists(current)) d.InitialDirectory = current;
        if (d.ShowDialog(this) == true) vm.ChooseSharedFolder(d.FolderName);
    }
    void StopSharing(object s, RoutedEventArgs e) => vm.StopSharing();
    void SharedReadOnlyChanged(object s, RoutedEventArgs e) => vm.SetSharedReadOnly(SharedReadOnlyBox.IsChecked == true);
    void MicrophoneChanged(object s, RoutedEventArgs e) => vm.SetMicrophone(MicrophoneBox.IsChecked == true);
    void OpenSharedFolder(object s, RoutedEventArgs e) {
        if (vm.Settings.SharedFolder is { } folder && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        else vm.Report(new WorkspaceException("共享文件夹不存在，请重新选择。"));
    }
    void AfterStartChanged(object s, RoutedEventArgs e) {
        // Guards against the handler running before the constructor assigns appState.
        if (appState == null) return;
        var mode = AfterTray.IsChecked == true ? "tray" : "minimize";
        // Nothing is written when the selection already matches the stored mode, which covers the
        // constructor setting IsChecked.
        if ((appState.HideToTray ? "tray" : "minimize") == mode) return;
        appState.AfterStart = mode;
        // Saves a freshly loaded copy with only AfterStart changed, so other stored fields keep
        // their on-disk values rather than this window's older copy.
        var fresh = AppState.Load(); fresh.AfterStart = mode;
        try { fresh.Save(); } catch (Exception ex) { vm.Report(ex); }
    }
    void FollowVm(string? property) {
        // On the first transition to running in a VM run, the window hides to the tray or
        // minimizes, according to the saved preference. hiddenThisRun keeps later status changes
        // from hiding it again after the user reopens it.
        if (property == nameof(vm.Status) && vm.Active && !vm.Busy && vm.Status == "运行中" && !hiddenThisRun) {
            hiddenThisRun = true;
            if (appState.HideToTray) HideToTray();
            else WindowState = WindowState.Minimized;
        } else if (property == nameof(vm.Active) && !vm.Active && hiddenThisRun) {
            hiddenThisRun = false; ShowFromTray();
        }
    }
    /// <summary>
    /// Created lazily once and reused, then disposed when the window closes. Menu actions are
    /// queued through the dispatcher.
    /// </summary>
    System.Windows.Forms.NotifyIcon Tray() {
        if (tray != null) return tray;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => Dispatcher.BeginInvoke(ShowFromTray));
        menu.Items.Add("正常关机", null, (_, _) => Dispatcher.BeginInvoke(async () => await vm.ShutdownAsync()));
        tray = new() { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!, Text = "移润普惠AI", ContextMenuStrip = menu };
        tray.DoubleClick += (_, _) => Dispatcher.BeginInvoke(ShowFromTray);
        return tray;
    }
    void HideToTray() {
        var t = Tray(); t.Visible = true; Hide();
        if (!trayTipShown) {
            trayTipShown = true;
            t.ShowBalloonTip(4000, "移润普惠AI", "工作台运行中，本窗口已收到托盘。双击图标可打开。", System.Windows.Forms.ToolTipIcon.Info);
        }
    }
    /// <summary>
    /// Activate() here resolves to Window.Activate, not the licence Activate handler, which takes
    /// two arguments.
    /// </summary>
    void ShowFromTray() {
        if (tray != null) tray.Visible = false;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
    void OpenDataFolder(object s, RoutedEventArgs e) {
        try { Process.Start(new ProcessStartInfo("explorer.exe", vm.WorkspaceDirectory) { UseShellExecute = true }); }
        catch (Exception ex) { vm.Report(ex); }
    }
    /// <summary>
    /// Closing is refused while the VM is active. Otherwise background work is cancelled and the
    /// window closes.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
        if (!vm.Active) { lifetime.Cancel(); return; }
        e.Cancel = true;
        MessageBox.Show(this, "请先在工作空间中关机，等待状态变为已停止后再退出，避免丢失工作。", "虚拟机仍在运行", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
