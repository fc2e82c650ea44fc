using System.Windows;
using System.Windows.Controls;
using CyleNor.Config;
using CyleNor.Functions;
using CyleNor.UI;

namespace CyleNor
{
    /// <summary>远程与本地 DNS 设置：输入经 DnsSettings 校验，保存到凭据仓库。</summary>
    public sealed class WF_DNSConfigWindow : WFDialog
    {
        private readonly TextBox remoteBox = new TextBox(), localBox = new TextBox();
        private readonly RadioButton remoteDoh = new RadioButton { Content = "DoH", GroupName = "remote", Margin = new Thickness(0, 0, 16, 0) };
        private readonly RadioButton remoteUdp = new RadioButton { Content = "UDP", GroupName = "remote" };
        private readonly RadioButton localDoh = new RadioButton { Content = "DoH", GroupName = "local", Margin = new Thickness(0, 0, 16, 0) };
        private readonly RadioButton localUdp = new RadioButton { Content = "UDP", GroupName = "local" };

        public WF_DNSConfigWindow()
        {
            DialogTitle = WFText.T("DNS 配置");
            var body = new StackPanel();
            Section(body, WFText.T("远程 DNS"), remoteBox, remoteDoh, remoteUdp);
            Section(body, WFText.T("本地 DNS"), localBox, localDoh, localUdp);
            body.Children.Add(new WFNote { Text = WFText.T("留空使用默认地址"), Margin = new Thickness(0, 12, 0, 0) });
            Body = body;

            remoteBox.Text = Service.DnsRemoteInput ?? "";
            bool remoteIsDoh = DnsSettings.IsHttpsUrl(remoteBox.Text) || DnsSettings.NormalizeType(Service.DnsRemoteType, DnsSettings.TypeDoH) == DnsSettings.TypeDoH;
            (remoteIsDoh ? remoteDoh : remoteUdp).IsChecked = true;
            localBox.Text = Service.DnsLocalServer ?? "";
            bool localIsDoh = DnsSettings.IsHttpsUrl(localBox.Text) || DnsSettings.NormalizeType(Service.DnsLocalType, DnsSettings.TypeUdp) == DnsSettings.TypeDoH;
            (localIsDoh ? localDoh : localUdp).IsChecked = true;
            // 切换类型时把输入在 IP 与 DoH 地址之间转换
            remoteDoh.Checked += (s, e) => remoteBox.Text = DnsSettings.DohInput(remoteBox.Text);
            remoteUdp.Checked += (s, e) => remoteBox.Text = DnsSettings.UdpInput(remoteBox.Text);
            localDoh.Checked += (s, e) => localBox.Text = DnsSettings.DohInput(localBox.Text);
            localUdp.Checked += (s, e) => localBox.Text = DnsSettings.UdpInput(localBox.Text);

            Footer = FooterBar(null, MakeButton(WFText.T("取消"), "WF.Button", (s, e) => Close()), MakeButton(WFText.T("保存"), "WF.ButtonPrimary", (s, e) => Save()));
        }

        private static void Section(StackPanel body, string title, TextBox box, RadioButton doh, RadioButton udp)
        {
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 6) });
            box.Height = 30;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            body.Children.Add(box);
            var types = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            types.Children.Add(doh);
            types.Children.Add(udp);
            body.Children.Add(types);
        }

        private void Save()
        {
            string remote = remoteBox.Text.Trim(), local = localBox.Text.Trim();
            string remoteType = remoteDoh.IsChecked == true ? DnsSettings.TypeDoH : DnsSettings.TypeUdp;
            string localType = localDoh.IsChecked == true ? DnsSettings.TypeDoH : DnsSettings.TypeUdp;
            string server, path, type;
            if (remote.Length > 0 && !DnsSettings.ParseRemote(remote, remoteType, out server, out path, out type))
            {
                WFAlert.Info(this, WFText.T("远程 DNS 地址无效，请输入 IP 地址或 https:// 开头的 DoH 地址"));
                return;
            }
            if (local.Length > 0 && !DnsSettings.IsValidLocal(local, localType))
            {
                WFAlert.Info(this, WFText.T(localType == DnsSettings.TypeDoH ? "本地 DoH 需填写以 IP 为主机的 https:// 地址" : "本地 DNS 请输入有效的 IP 地址"));
                return;
            }
            Service.DnsRemoteInput = remote;
            Service.DnsRemoteType = remoteType;
            Service.DnsLocalServer = local;
            Service.DnsLocalType = localType;
            CredentialStore.SaveCurrentUserCredential();
            Close();
        }
    }
}
