/*
 * Runs a borderless uninstall dialog whose single content slot is swapped between a confirm page,
 * a progress page and a done page. Choosing uninstall builds the progress page first, then deletes
 * every file on a worker thread, pushing each percentage back to the UI thread, and finally
 * removes the folder tree. A failure shows the error and returns to the confirm page so the user
 * can retry, and files already deleted stay deleted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace YQWorkSetup
{
    /// <summary>
    /// 卸载窗口：确认 → 删除安装目录（进度条按已删文件数推进）→ 完成。
    /// 外观与 UpdatingWindow 一致：无边框圆角青色卡片。
    /// </summary>
    public class UninstallWindow : Window
    {
        /// <summary>
        /// Folder to remove, fixed at construction; it is never checked here beyond the existence
        /// test during deletion.
        /// </summary>
        private readonly string _installDir;
        /// <summary>
        /// Every page is placed here, so setting its content discards the previous page.
        /// </summary>
        private readonly ContentControl _host = new ContentControl();
        /// <summary>
        /// Null until the progress page is built; the deletion loop writes to it, so it must be
        /// created first.
        /// </summary>
        private ProgressBar _bar;

        public UninstallWindow(string installDir)
        {
            _installDir = installDir;
            Title = "YQWork 卸载";
            Width = 440; Height = 300;
            // WPF requires the None style for a transparent window, and the transparent background
            // lets the rounded corners and shadow of the card show.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Without a title bar this is the only way to move the window; DragMove is called only
            // while the left button is down, since it fails otherwise.
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

            // The 14-unit margin leaves room inside the window for the drop shadow to render.
            Content = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Brand.Teal, Brand.TealDark, 90),
                Margin = new Thickness(14),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 22, ShadowDepth = 2, Opacity = 0.3, Color = Colors.Black
                },
                Child = _host
            };
            _host.Content = BuildConfirmView();
        }

        UIElement BuildConfirmView()
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(PageButton("卸载", StartUninstall, primary: true));
            buttons.Children.Add(PageButton("取消", Close, primary: false));
            return Page("确定要卸载 YQWork 吗？", "密钥与工作内容保存在本机，卸载后不会删除", buttons);
        }

        public UIElement BuildProgressView()
        {
            _bar = new ProgressBar
            {
                Minimum = 0, Maximum = 100, Value = 0, Height = 5, Width = 300,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255)),
                BorderThickness = new Thickness(0)
            };
            return Page("正在卸载 YQWork", "请稍候…", _bar);
        }

        public UIElement BuildDoneView()
        {
            return Page("卸载完成", "感谢使用 YQWork", PageButton("完成", Close, primary: true));
        }

        async void StartUninstall()
        {
            // This must run before the worker starts so that the progress bar exists when the
            // first percentage arrives.
            _host.Content = BuildProgressView();
            try
            {
                await Task.Run(() =>
                {
                    // A folder that is already gone counts as success and leads straight to the
                    // done page.
                    if (!Directory.Exists(_installDir)) return;
                    // The full list is taken up front so the percentage has a fixed denominator;
                    // an empty folder skips the loop and never divides by zero.
                    var files = Directory.GetFiles(_installDir, "*", SearchOption.AllDirectories);
                    for (int i = 0; i < files.Length; i++)
                    {
                        File.Delete(files[i]);
                        // With 4 files the bar moves to 25, 50, 75 and then 100.
                        double pct = (i + 1) * 100.0 / files.Length;
                        // The worker blocks until the UI thread has applied the value, because
                        // only that thread may touch the bar.
                        Dispatcher.Invoke(() => _bar.Value = pct);
                    }
                    // 文件已删完，剩下的空子目录随目录一起删除。
                    Directory.Delete(_installDir, true);
                });
                // The continuation after await resumes on the UI thread, so the content can be set
                // directly.
                _host.Content = BuildDoneView();
            }
            catch (Exception ex)
            {
                // 例如 YQWork 仍在运行，文件被占用。
                MessageBox.Show(this, "卸载失败：" + ex.Message, "YQWork 卸载",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                // Rebuilding the confirm page offers the uninstall again, for example after the
                // user closes the program that holds a file.
                _host.Content = BuildConfirmView();
            }
        }

        // 页面：白色圆形 Logo（与安装页同一徽标）、标题、一行说明、下方的按钮或进度条；右上角 ✕ 关闭。
        UIElement Page(string title, string line, UIElement bottom)
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40, 0, 40, 0) };
            stack.Children.Add(SetupWindow.LogoBadge(68));
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            });
            stack.Children.Add(new TextBlock
            {
                Text = line, FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 20)
            });
            stack.Children.Add(bottom);

            // The grid stacks the close button over the centered content instead of taking layout
            // space from it.
            var grid = new Grid();
            grid.Children.Add(stack);
            var close = Ui.CaptionButton("✕", Close);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(0, 8, 10, 0);
            grid.Children.Add(close);
            return grid;
        }

        // 主操作：白底青字；次操作：透明白字，hover 半透明白层。
        static Button PageButton(string text, Action onClick, bool primary)
        {
            var btn = new Button
            {
                Content = text, Width = 110, Height = 36, FontSize = 14, Margin = new Thickness(6, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = false, BorderThickness = new Thickness(0),
                Foreground = primary ? new SolidColorBrush(Brand.Teal) : Brushes.White
            };
            btn.Template = primary
                ? Ui.FlatButtonTemplate(Colors.White, Color.FromRgb(0xEF, 0xF5, 0xF5), 6)
                : Ui.FlatButtonTemplate(Color.FromArgb(34, 255, 255, 255), Color.FromArgb(68, 255, 255, 255), 6);
            btn.Click += (s, e) => onClick();
            return btn;
        }
    }
}
