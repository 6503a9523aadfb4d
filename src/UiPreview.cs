/*
 * Renders each page of the setup and uninstall windows to PNG files in outDir without running an
 * install. Each window is shown off-screen, and pages are switched by replacing the content of the
 * ContentControl inside the window's Border. Shoot captures the window after each switch.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace YQWorkSetup
{
    /// <summary>
    /// 开发预览：把安装与卸载窗口的各页面渲染成 PNG（无需真跑安装，用于确认界面质量）。
    /// </summary>
    public static class UiPreview
    {
        public static int Run(string outDir)
        {
            Directory.CreateDirectory(outDir);
            // OnExplicitShutdown keeps the application alive as windows close, until the explicit
            // shutdown at the end.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            // 安装页
            var setup = new SetupWindow();
            // The window is placed far off-screen so it can be shown for layout and rendering
            // without appearing on the desktop.
            setup.Left = -10000;
            setup.Show();
            Shoot(setup, Path.Combine(outDir, "setup-home.png"));

            // 进度页
            var body = (System.Windows.Controls.Border)setup.Content;
            // These casts assume the window content is a Border whose child is a ContentControl,
            // and they throw otherwise.
            var host = (System.Windows.Controls.ContentControl)body.Child;
            host.Content = setup.BuildProgressView();
            Shoot(setup, Path.Combine(outDir, "setup-progress.png"));

            // 完成页
            host.Content = setup.BuildFinishView();
            Shoot(setup, Path.Combine(outDir, "setup-finish.png"));
            setup.Close();

            // 卸载页
            var un = new UninstallWindow(@"C:\preview");
            un.Left = -10000;
            un.Show();
            Shoot(un, Path.Combine(outDir, "uninstall-confirm.png"));
            var ubody = (System.Windows.Controls.Border)un.Content;
            var uhost = (System.Windows.Controls.ContentControl)ubody.Child;
            uhost.Content = un.BuildProgressView();
            Shoot(un, Path.Combine(outDir, "uninstall-progress.png"));
            uhost.Content = un.BuildDoneView();
            Shoot(un, Path.Combine(outDir, "uninstall-done.png"));
            un.Close();

            app.Shutdown();
            return 0;
        }

        private static void Shoot(Window win, string file)
        {
            // Invoking an empty action at Loaded priority first drains queued work of higher
            // priority, such as layout, so the page is arranged before capture.
            win.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            win.UpdateLayout();
            var fe = (FrameworkElement)win.Content;
            // Double size at 192 DPI gives a 2x image; for example, a 440 by 300 window becomes
            // 880 by 600 pixels.
            var rtb = new RenderTargetBitmap((int)win.Width * 2, (int)win.Height * 2, 192, 192,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(fe);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(file)) enc.Save(fs);
        }
    }
}
