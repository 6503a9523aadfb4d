/*
 * Supplies the installer's shared brand colors, its per-user default install folder and its logo
 * and wordmark images. The images are read from embedded pack resources under Assets, and a
 * missing image gives null for the logo or a bold white "YQWork" text block for the wordmark.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace YQWorkSetup
{
    /// <summary>
    /// 品牌色、默认安装目录与品牌图（Assets/*.png 打进资源；没有时返回 null 或文字）。
    /// </summary>
    public static class Brand
    {
        public static readonly Color Teal = Color.FromRgb(0x12, 0x8C, 0x8A);
        public static readonly Color TealDark = Color.FromRgb(0x0B, 0x66, 0x65);
        public static readonly Color Muted = Color.FromRgb(0x8A, 0x8F, 0x8D);
        public static readonly Color Ink = Color.FromRgb(0x25, 0x2B, 0x2A);

        // 按用户安装，不需要管理员权限。
        public static string DefaultInstallDir()
        {
            // The path resolves under the current user's local application data, e.g.
            // ...\AppData\Local\Programs\YQWork; the uninstall entry point falls back to it when
            // no folder argument is given.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "YQWork");
        }

        public static ImageSource LoadLogo()
        {
            // The result may be null when the image is not bundled, so callers must cope with a
            // missing logo.
            return LoadAsset("logo.png");
        }

        public static FrameworkElement WordmarkOrText(double fontSize)
        {
            var mark = LoadAsset("wordmark.png");
            // The image is scaled to 1.2 times the font size, e.g. fontSize 20 gives a
            // 24-unit-tall wordmark, so either branch fills about the same height.
            if (mark != null)
                return new Image { Source = mark, Height = fontSize * 1.2, HorizontalAlignment = HorizontalAlignment.Center };
            return new TextBlock
            {
                Text = "YQWork", FontSize = fontSize, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        static ImageSource LoadAsset(string name)
        {
            // 资源里没有这张图时，pack 地址加载会抛异常。
            try { return new BitmapImage(new Uri("pack://application:,,,/Assets/" + name)); }
            catch { return null; }
        }
    }
}
