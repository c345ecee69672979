/*
 * Provides the account window for a CloudSync and a modal dialog that asks whether to keep the
 * local or the cloud configuration. The window lets the user log in, register, log out and start
 * SyncAsync with "auto", "upload" or "restore". Open switches to the cloud's dispatcher, creates
 * at most one window per CloudSync in cloud.AccountWindow, then shows and activates it. While
 * open, the window redraws itself from the CloudSync's LoggedIn, Busy, Status, LastTime and
 * NeedsChoice each time Changed fires. Choose returns "upload", "restore" or null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
#pragma warning disable 1591
namespace Fingertip {
    public sealed class CloudAccountWindow : Window {
        private readonly CloudSync cloud; private readonly TextBox username; private readonly PasswordBox password; private readonly TextBlock account, status, result, conflict;
        private readonly Button login, register, logout, sync, upload, restore;
        /// <summary>
        /// Private, so Open is the only way to create the window and it can register the instance
        /// in cloud.AccountWindow.
        /// </summary>
        private CloudAccountWindow(CloudSync cloud) {
            this.cloud = cloud; Title = "指尖工具箱 · 账号与云同步"; Width = 600; Height = 670; MinWidth = 480; MinHeight = 560;
            Topmost = true; WindowStartupLocation = WindowStartupLocation.CenterScreen; FontFamily = new FontFamily("Microsoft YaHei UI"); Background = Brushes.White;
            var root = new StackPanel { Margin = new Thickness(24) }; Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(Label("账号与云同步", 23)); root.Children.Add(Label("登录后自动备份动作、场景及触发设置，换电脑可恢复配置。", 13));
            // Read-only, so the user can see and copy CloudTransport.Address but not edit it.
            var address = new TextBox { Text = CloudTransport.Address, IsReadOnly = true, Margin = new Thickness(0,12,0,12), Padding=new Thickness(8), Background=Brushes.WhiteSmoke };
            root.Children.Add(address); account = Label("", 15); root.Children.Add(account);
            root.Children.Add(Label("用户名（2～24 位中文、字母、数字或下划线）", 12));
            username = new TextBox { MaxLength = 24, Padding = new Thickness(8), Margin = new Thickness(0,5,0,8) }; root.Children.Add(username);
            root.Children.Add(Label("密码（6～128 位，允许纯数字或纯字母）", 12));
            password = new PasswordBox { MaxLength = 128, Padding = new Thickness(8), Margin = new Thickness(0,5,0,12) }; root.Children.Add(password);
            var authRow = new WrapPanel(); root.Children.Add(authRow);
            login = Button("登录", async (object sender, RoutedEventArgs e) => await Authenticate(false)); authRow.Children.Add(login);
            register = Button("注册并登录", async (object sender, RoutedEventArgs e) => await Authenticate(true)); authRow.Children.Add(register);
            // Clears the password box first, so no password stays in the window after logging out.
            logout = Button("退出登录", (object sender, RoutedEventArgs e) => { password.Clear(); cloud.Logout(); }); authRow.Children.Add(logout);
            var actions = new WrapPanel { Margin = new Thickness(0,14,0,4) }; root.Children.Add(actions);
            sync = Button("立即同步", async (object sender, RoutedEventArgs e) => await cloud.SyncAsync("auto")); actions.Children.Add(sync);
            // Only an OK answer starts the upload; Cancel or closing the message box leaves both
            // sides unchanged.
            upload = Button("上传本机", async (object sender, RoutedEventArgs e) => { if (MessageBox.Show(this, "将以本机当前配置更新此账号的云端配置。会先备份本机及读取到的云端快照；如云端再次变化将停止并提示冲突。\n\n确认使用本机配置？", "上传本机配置", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) await cloud.SyncAsync("upload"); });
            actions.Children.Add(upload);
            restore = Button("恢复云端", async (object sender, RoutedEventArgs e) => { if (MessageBox.Show(this, "将用此账号的云端快照恢复本机配置。会先备份本地配置；云端未包含的已知可选配置也会在备份后移除。\n\n确认使用云端配置？", "恢复云端配置", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) await cloud.SyncAsync("restore"); });
            actions.Children.Add(restore);
            conflict = Label("", 13); conflict.Foreground = Brushes.DarkOrange; root.Children.Add(conflict);
            status = Label("", 13); status.Margin = new Thickness(0,12,0,8); root.Children.Add(status);
            result = Label("", 12); result.Foreground = Brushes.DimGray; root.Children.Add(result);
            root.Children.Add(Label("自动同步：修改后约 2 秒检查，每 45 秒检查云端。离线仍可使用本地动作。\n同步只恢复配置，不会运行动作。备份保存在数据目录的 cloud-backups 中。", 12));
            // Unsubscribing on close stops CloudSync from calling Refresh on a dead window.
            // ReferenceEquals frees the AccountWindow slot only while it still holds this
            // instance, so a newer window is not dropped and the next Open can build a fresh one.
            cloud.Changed += Refresh; Closed += (object sender, EventArgs e) => { cloud.Changed -= Refresh; password.Clear(); if (ReferenceEquals(cloud.AccountWindow, this)) cloud.AccountWindow = null; };
            // Fills the labels and button states now, because Changed may not fire before the user
            // looks.
            Refresh();
        }
        private static TextBlock Label(string text, double size) { return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,6) }; }
        private static Button Button(string text, RoutedEventHandler handler) { var b = new Button { Content = text, Padding = new Thickness(13,7,13,7), Margin = new Thickness(0,0,8,8) }; b.Click += handler; return b; }
        private async System.Threading.Tasks.Task Authenticate(bool registerAccount) {
            // The password is copied and the box cleared before the await, so it is empty while
            // the request runs.
            string pwd = password.Password; password.Clear(); await cloud.AuthenticateAsync(username.Text, pwd, registerAccount);
        }
        private void Refresh() {
            account.Text = cloud.LoggedIn ? "当前账号：" + cloud.Username : "当前未登录"; status.Text = cloud.Status; result.Text = "最近结果：" + cloud.LastTime;
            // Logout stays usable while Busy even when not logged in. Example: Busy true and
            // LoggedIn false gives login disabled and logout enabled.
            login.IsEnabled = register.IsEnabled = !cloud.Busy; username.IsEnabled = password.IsEnabled = !cloud.Busy; logout.IsEnabled = cloud.LoggedIn || cloud.Busy;
            // Sync, upload and restore need both a login and no running operation.
            sync.IsEnabled = upload.IsEnabled = restore.IsEnabled = cloud.LoggedIn && !cloud.Busy;
            conflict.Text = cloud.NeedsChoice ? "自动同步已暂停。请选择「上传本机」或「恢复云端」；关闭窗口即取消，本机与云端均保留。" : "";
        }
        public static void Open(CloudSync cloud) {
            if (cloud == null) throw new ArgumentNullException("cloud");
            // Off the UI thread, Open posts itself to the dispatcher and returns at once, so the
            // window may not exist yet when the call returns.
            if (!cloud.Dispatcher.CheckAccess()) { cloud.Dispatcher.BeginInvoke(new Action(delegate(){ Open(cloud); })); return; }
            if (cloud.AccountWindow == null) cloud.AccountWindow = new CloudAccountWindow(cloud);
            var window = cloud.AccountWindow;
            // Brings back a hidden or minimized window and moves it to the front instead of
            // creating a second one.
            if (!window.IsVisible) window.Show(); if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal; window.Activate();
        }
        /// <summary>
        /// Counts the entries of the "Actions" array in the bundle's actions.json. A null bundle,
        /// or an "Actions" value that is not an object array, gives 0.
        /// </summary>
        private static int Count(CloudBundle bundle) { if (bundle == null) return 0; var actions = CloudBundle.ObjectValue(bundle.Files["actions.json"]); object[] items = CloudBundle.Required(actions, "Actions") as object[]; return items == null ? 0 : items.Length; }
        internal static string Choose(CloudSync cloud, CloudBundle local, CloudBundle remote, long revision, string updated) {
            // Owner is cloud.AccountWindow, which can be null, so the dialog may have no owner.
            Window window = new Window { Title = "选择使用哪份配置", Width = 570, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = cloud.AccountWindow, Topmost = true, Background = Brushes.White, FontFamily = new FontFamily("Microsoft YaHei UI") };
            StackPanel root = new StackPanel { Margin = new Thickness(22) }; window.Content = root;
            root.Children.Add(Label("账号「" + cloud.Username + "」的本机与云端均有配置。", 16));
            root.Children.Add(Label("本机：" + Count(local) + " 个动作\n云端：" + Count(remote) + " 个动作，版本 " + revision + "\n云端更新时间：" + (string.IsNullOrEmpty(updated) ? "暂无" : updated), 13));
            root.Children.Add(Label("使用本机会上传当前配置；使用云端会恢复云端快照。操作前已保留备份。取消后自动同步暂停，双方内容均保留。", 13));
            // choice stays null unless a use button sets it, so Cancel, Escape and the close box
            // all return null.
            string choice = null; WrapPanel row = new WrapPanel { Margin = new Thickness(0,12,0,0) }; root.Children.Add(row);
            row.Children.Add(Button("使用本机（上传）", delegate(object sender, RoutedEventArgs e) { choice = "upload"; window.DialogResult = true; }));
            // Without a remote bundle the restore choice is disabled, leaving only upload or
            // cancel.
            Button cloudButton = Button("使用云端（恢复）", delegate(object sender, RoutedEventArgs e) { choice = "restore"; window.DialogResult = true; }); cloudButton.IsEnabled = remote != null; row.Children.Add(cloudButton);
            // IsCancel makes Escape act like this button.
            Button cancel = Button("取消", delegate(object sender, RoutedEventArgs e) { window.DialogResult = false; }); cancel.IsCancel = true; row.Children.Add(cancel);
            // ShowDialog blocks until a button sets DialogResult, which closes the window, or
            // until the user closes it.
            window.ShowDialog(); return choice;
        }
    }
}
