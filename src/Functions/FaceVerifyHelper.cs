/*
 * Gates a connection on face verification. It asks the portal to start a session, shows the
 * returned address as a QR code in a modal dialog, and lets the user ask the portal whether
 * verification passed. Once the start request reports back, exactly one of onVerified or
 * onCancelled runs on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyleNor.Controls;
using CyleNor.UI;

namespace CyleNor.Functions
{
    /// <summary>连接前的人脸验证：用户扫码完成验证后，向门户确认结果。</summary>
    public static class FaceVerifyHelper
    {
        public static void CheckBeforeConnect(Window owner, Action onVerified, Action onCancelled)
        {
            Service.StartFaceVerify(start => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A start failure shows the portal's message and counts as cancellation; no dialog
                // opens.
                if (start.State != MsgState.Susuccess)
                {
                    WFAlert.Info(owner, start.Message, WFText.T("人脸验证"));
                    onCancelled?.Invoke();
                    return;
                }
                bool verified = false;
                var dialog = new WFDialog { DialogTitle = WFText.T("人脸验证"), DialogWidth = 360 };
                if (owner != null && owner.IsVisible) dialog.Owner = owner;
                else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                var body = new StackPanel();
                body.Children.Add(new TextBlock { Text = WFText.T("连接前需要完成人脸验证，请使用手机扫描二维码完成验证。"), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
                try { body.Children.Add(new Image { Source = OrgSupportDialog.MakeQr(start.Message), Width = 180, Height = 180, Margin = new Thickness(0, 14, 0, 0) }); }
                catch (Exception) { }
                var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 10, 0, 0) };
                status.SetResourceReference(TextBlock.ForegroundProperty, "WF.RedBrush");
                body.Children.Add(status);
                dialog.Body = body;
                var cancel = WFDialog.MakeButton(WFText.T("取消"), "WF.Button", (s, e) => dialog.Close());
                // Declared before assignment so the click handler can refer to its own button and
                // disable it while a check is in flight, which prevents overlapping requests.
                Button done = null;
                done = WFDialog.MakeButton(WFText.T("我已完成验证"), "WF.ButtonPrimary", (s, e) =>
                {
                    done.IsEnabled = false;
                    Service.CheckFaceVerify(result => dialog.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        done.IsEnabled = true;
                        if (result.State == MsgState.Susuccess)
                        {
                            verified = true;
                            dialog.Close();
                            return;
                        }
                        status.Text = result.Message;
                    })));
                });
                dialog.Footer = WFDialog.FooterBar(null, cancel, done);
                // ShowDialog blocks until the dialog closes, so verified is read only after the
                // check result that closed it.
                dialog.ShowDialog();
                if (verified) onVerified?.Invoke();
                else
                {
                    // A failed check's reason, still in the status line, is shown again when the
                    // dialog is closed without passing.
                    if (!string.IsNullOrEmpty(status.Text)) WFAlert.Info(owner, status.Text, WFText.T("人脸验证"));
                    onCancelled?.Invoke();
                }
            })));
        }
    }
}
