/*
 * Startup loads stored settings and the last used account. It then either restores the session
 * through the portal or shows the login window. A successful login opens the main window, and
 * ending a session there with "Switch" or "Logout" returns to login. Closing the login window
 * without signing in shuts the app down.
 */
using System;
using System.Windows;
using CyleNor.Functions;
using CyleNor.Mesh;
using CyleNor.UI;

namespace CyleNor
{
    /// <summary>
    /// 程序入口：读取设置与上次的凭据，自动登录或显示登录窗口，再进入主窗口；
    /// 主窗口切换账号或退出登录后回到登录窗口。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Service.ReadConfig();
            // Portal settings are optional. Any failure here leaves MeshClient.DaemonPath at its
            // default and startup continues, and a blank mesh_daemon value also keeps the default.
            try
            {
                Service.ReadPortalSetting();
                string daemon = Service.ContentValue(Service.strSec, "mesh_daemon").Trim();
                if (daemon.Length > 0) MeshClient.DaemonPath = daemon;
            }
            catch (Exception) { }
            Service.ReadConfigFromCredentialStore();
            WFText.Instance.Language = Service.applang;

            CredentialItem last = CredentialStore.LoadLastUserCredential();
            // Auto-login needs both the saved AutoLogin flag and a non-empty token. GetUserInfo
            // calls back on a worker thread, so the result is marshalled to the dispatcher before
            // any window is created.
            if (last.AutoLogin && !string.IsNullOrEmpty(Service.user_token))
            {
                Service.GetUserInfo(msg => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (msg.State == MsgState.Susuccess) ShowMain();
                    else ShowLogin();
                })));
                return;
            }
            ShowLogin();
        }

        private void ShowLogin()
        {
            var login = new WF_LoginWindow();
            bool signedIn = false;
            // signedIn is set before Close so the Closed handler below can tell a successful login
            // from the user dismissing the window, which ends the app.
            login.LoggedIn += () => { signedIn = true; ShowMain(); login.Close(); };
            login.Closed += (s, e) => { if (!signedIn) Shutdown(); };
            MainWindow = login;
            login.Show();
        }

        private void ShowMain()
        {
            var main = new WF_MainWindow();
            main.SessionEnded += value =>
            {
                // BeginInvoke defers ShowLogin until this handler has returned. Any other
                // SessionEnded value opens nothing here.
                if (value == "Switch" || value == "Logout") Dispatcher.BeginInvoke(new Action(ShowLogin));
            };
            MainWindow = main;
            main.Show();
        }
    }
}
