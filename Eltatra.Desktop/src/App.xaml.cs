/*
 * Allows only one running client per user session by holding a named mutex from startup until
 * exit, then opens the main window. When launched with --after-update, it retries the mutex for a
 * while so the exiting previous process can release it first. It also stores per-account strings
 * as files protected with Windows DPAPI under the app's credentials folder.
 */
using System.Windows;
using Eltatra.Core;

namespace Eltatra.Desktop;

public partial class App : System.Windows.Application
{
    private System.Threading.Mutex? single;
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex is requested as owned, and created is false if another process already holds
        // the name; the handle stays in the field so ownership lasts until OnExit.
        single = new System.Threading.Mutex(true, @"Local\TorvaDex.Client", out var created);
        if (!created && e.Args.Contains("--after-update"))
        {
            // The previous process is exiting after an update. Wait briefly for
            // it to release the Mutex instead of treating the handoff as a second launch.
            single.Dispose();
            single = null;
            // This allows up to 40 tries at 500 ms each, about 20 seconds, before falling through
            // to the already-running message.
            for (var i = 0; i < 40 && !created; i++)
            {
                System.Threading.Thread.Sleep(500);
                single = new System.Threading.Mutex(true, @"Local\TorvaDex.Client", out created);
                if (!created) { single.Dispose(); single = null; }
            }
        }
        if (!created)
        {
            System.Windows.MessageBox.Show("启航普惠AI 已经在运行。请在任务栏或右下角托盘里找到它。", "启航普惠AI", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        new MainWindow().Show();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        single?.Dispose();
        base.OnExit(e);
    }
}

public sealed class DpapiCredentialStore : ICredentialStore
{
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("com.eltatra.puhuiai.license");
    private readonly string folder = System.IO.Path.Combine(AppState.Root, "credentials");
    private string PathFor(string account)
    {
        // Only ASCII letters, digits and hyphens pass, so the name cannot carry separators or dots
        // out of the folder; an empty account passes and maps to ".bin".
        if (account.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) throw new ArgumentException("account");
        return System.IO.Path.Combine(folder, account + ".bin");
    }
    public Task<string?> ReadAsync(string account) => Task.Run(() =>
    {
        var path = PathFor(account);
        if (!File.Exists(path)) return null;
        // This uses the same entropy and CurrentUser scope as WriteAsync, so data written by
        // another user or machine fails here.
        try { return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        catch (System.Security.Cryptography.CryptographicException) { throw new WorkspaceException("无法读取本机授权凭据（可能来自其他用户或电脑）。请重新激活。"); }
    });
    public Task WriteAsync(string account, string value) => Task.Run(() =>
    {
        Directory.CreateDirectory(folder);
        var path = PathFor(account);
        // If the write throws, the existing credential file is left untouched.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        File.Move(tmp, path, true);
    });
    /// <summary>
    /// A missing file is a no-op.
    /// </summary>
    public Task DeleteAsync(string account) => Task.Run(() => { var path = PathFor(account); if (File.Exists(path)) File.Delete(path); });
}
