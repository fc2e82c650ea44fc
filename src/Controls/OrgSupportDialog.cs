/*
 * Builds a support-contact dialog from the sales contact fields in Service: an avatar (a stored
 * image or the first letter of the name), phone, email and an optional QR code. QR images come
 * from MakeQr through QRCoder and are cached in static properties, so every dialog instance shares
 * them. RestoreImages lets a caller seed both images, and FaceVerifyHelper reuses MakeQr for its
 * own code.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyleNor.UI;
using QRCoder;

namespace CyleNor.Controls
{
    /// <summary>组织的服务支持联系人：姓名、电话、邮箱与联系二维码。</summary>
    public sealed class OrgSupportDialog : WFDialog
    {
        /// <summary>联系人头像（未设置时显示姓名首字）。</summary>
        public static ImageSource AvatarImage { get; private set; }
        /// <summary>由 Service.sales_qrcode 生成的二维码，按内容缓存。</summary>
        public static ImageSource QrImage { get; private set; }
        /// <summary>
        /// Text that produced QrImage; comparing it with Service.sales_qrcode decides whether the
        /// cached image is still valid.
        /// </summary>
        private static string qrText;

        public static void RestoreImages(ImageSource avatar, ImageSource qr)
        {
            AvatarImage = avatar;
            QrImage = qr;
        }

        /// <summary>把文本画成二维码图片。</summary>
        public static ImageSource MakeQr(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            {
                // Null text is encoded as an empty string, with medium error correction and 8
                // pixels per module. OnLoad makes EndInit read the whole PNG stream so the image
                // no longer depends on it, and Freeze lets the image be used from any thread.
                byte[] png = new PngByteQRCode(data).GetGraphic(8);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public OrgSupportDialog()
        {
            DialogTitle = WFText.T("联系管理员");
            DialogWidth = 380;
            var body = new StackPanel();
            string name = string.IsNullOrEmpty(Service.sales_nickname) ? WFText.T("服务支持") : Service.sales_nickname;
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var avatar = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(Color.FromRgb(0xE0, 0xE6, 0xEE)), Margin = new Thickness(0, 0, 12, 0) };
            // Without a stored avatar, the first character of the display name is shown
            // uppercased. The name falls back to the localized support label when no nickname is
            // set.
            avatar.Child = AvatarImage != null
                ? (UIElement)new Image { Source = AvatarImage, Width = 40, Height = 40 }
                : new TextBlock { Text = name.Substring(0, 1).ToUpperInvariant(), FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(avatar, Dock.Left);
            head.Children.Add(avatar);
            head.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(head);
            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.phone"), Value = string.IsNullOrEmpty(Service.sales_profile_phone) ? "—" : Service.sales_profile_phone });
            body.Children.Add(new WFDetailRow { Title = WFText.T("user.detail.email"), Value = string.IsNullOrEmpty(Service.sales_profile_email) ? "—" : Service.sales_profile_email });
            if (!string.IsNullOrEmpty(Service.sales_qrcode))
            {
                try
                {
                    // The QR image is rebuilt only when none is cached or the contact text has
                    // changed. If generation throws, the dialog simply shows no QR code.
                    if (QrImage == null || qrText != Service.sales_qrcode)
                    {
                        QrImage = MakeQr(Service.sales_qrcode);
                        qrText = Service.sales_qrcode;
                    }
                    body.Children.Add(new Image { Source = QrImage, Width = 160, Height = 160, Margin = new Thickness(0, 16, 0, 0) });
                }
                catch (Exception) { }
            }
            Body = body;
            Footer = FooterBar(null, MakeButton(WFText.T("完成"), "WF.ButtonPrimary", (s, e) => Close()));
        }
    }
}
