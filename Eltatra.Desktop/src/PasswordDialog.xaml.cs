/*
 * Collects a new Linux password in two boxes, with a hint saying whether one is required and
 * whether it applies at once or at the next start. Ok keeps the dialog open on a problem and
 * closes with a true result only when both entries match.
 */
namespace Eltatra.Desktop;

using System.Windows;

/// <summary>
/// Asks for the Linux password twice; Password is set only when both entries agree.
/// </summary>
public partial class PasswordDialog : Window {
    public string? Password { get; private set; }
    public PasswordDialog(Window owner, bool required, bool active) {
        InitializeComponent();
        Owner = owner;
        Hint.Text = "这是工作台里 Linux 用户的登录与 sudo 密码。"
            + (required ? "\n启动工作台前必须先设置。" : "")
            + (active ? "\nLinux 正在运行，会立即应用新密码。" : "\n下次启动 Linux 时应用。");
        Loaded += (_, _) => First.Focus();
    }
    /// <summary>
    /// An empty first entry is reported before a mismatch, and on either problem Password stays
    /// null.
    /// </summary>
    void Ok(object s, RoutedEventArgs e) {
        var problem = First.Password.Length == 0 ? "密码不能为空。"
            : First.Password != Second.Password ? "两次输入的密码不一致。" : null;
        if (problem != null) { Problem.Text = problem; Problem.Visibility = Visibility.Visible; return; }
        Password = First.Password;
        DialogResult = true;
    }
}
