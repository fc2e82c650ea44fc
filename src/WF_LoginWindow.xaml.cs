using System;
using System.Windows;
using System.Windows.Input;
using CyleNor.Functions;
using CyleNor.UI;

namespace CyleNor
{
    /// <summary>
    /// WF_LoginWindow.xaml 的交互逻辑：账号密码登录，成功后保存凭据并通知打开主窗口。
    /// </summary>
    public partial class WF_LoginWindow : Window
    {
        /// <summary>登录成功后触发。</summary>
        public event Action LoggedIn;

        private bool busy;

        public WF_LoginWindow()
        {
            InitializeComponent();
            CredentialItem last = CredentialStore.LoadLastUserCredential();
            tb_account.Text = last.Username ?? "";
            cb_autologin.IsChecked = last.AutoLogin;
            Loaded += (s, e) => { if (tb_account.Text.Length > 0) pb_password.Focus(); else tb_account.Focus(); };
        }

        private void ShowError(string message)
        {
            tb_error.Text = message ?? "";
            tb_error.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            string account = tb_account.Text.Trim();
            string password = pb_password.Password;
            // 空账号或空密码在请求前拒绝
            if (account.Length == 0) { ShowError(WFText.T("请输入账号")); return; }
            if (password.Length == 0) { ShowError(WFText.T("请输入密码")); return; }
            ShowError(null);
            busy = true;
            btn_login.IsEnabled = false;
            tb_login.Text = WFText.T("正在登录…");
            bool autoLogin = cb_autologin.IsChecked == true;
            Service.UserLogin(msg => Dispatcher.BeginInvoke(new Action(() =>
            {
                busy = false;
                btn_login.IsEnabled = true;
                tb_login.Text = WFText.T("登录");
                if (msg.State != MsgState.Susuccess)
                {
                    ShowError(string.IsNullOrEmpty(msg.Message) ? WFText.T("登录失败，请稍后重试") : msg.Message);
                    return;
                }
                // 切换到该账号保存的设置，再记下新的令牌与自动登录选择
                string token = Service.user_token;
                string tokenType = Service.user_token_type;
                Service.LoadUserConfig(account);
                Service.username = account;
                Service.user_token = token;
                Service.user_token_type = tokenType;
                WFText.Instance.Language = Service.applang;
                CredentialStore.SaveCurrentUserCredential();
                CredentialItem item = CredentialStore.LoadUserCredential(account);
                item.AutoLogin = autoLogin;
                CredentialStore.SaveUserCredential(item);
                LoggedIn?.Invoke();
            })), account, password);
        }

        private void Field_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Login_Click(sender, e);
        }

        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
