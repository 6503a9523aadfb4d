/*
 * Shows a borderless, draggable update card with logo, target version, status line and progress
 * bar, then follows the update with a one-second timer. The install directory's size, measured at
 * construction, is the reference total; every third tick the size is measured again to move the
 * bar between 3 and 97. Each tick also counts processes named YQWork. Once a tick has seen none,
 * the first later tick that sees one sets the bar to 100 and closes the window two seconds later.
 * After 300 ticks the window closes regardless.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace YQWorkSetup
{
    /// <summary>
    /// 升级时看到的简洁品牌界面：说明「正在安装 X」+ 进度条。
    /// 静默写盘阶段看不到 YQWork 的情况下自动保持，进程起来后自动关闭。
    /// 注意：不再用 Topmost，避免压在即将启动的 YQWork 窗口上方。
    /// </summary>
    public class UpdatingWindow : Window
    {
        /// <summary>
        /// Fires Watch once a second and is stopped on timeout or when the process reappears.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Set on the first tick with no YQWork process; only after that does a running process
        /// count as the update finishing.
        /// </summary>
        private bool _sawZero;
        /// <summary>
        /// Counts elapsed ticks; at one per second, the 300-tick limit is about five minutes.
        /// </summary>
        private int _ticks;
        private TextBlock _status;
        private ProgressBar _bar;
        private string _installDir;
        /// <summary>
        /// Size in bytes of the install directory when the window was built. Zero leaves the bar
        /// indeterminate and turns off size polling.
        /// </summary>
        private long _expectedBytes;

        public UpdatingWindow(string targetVersion, string installDir)
        {
            Title = "YQWork 更新";
            Width = 440; Height = 300;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = false; // 不再压在 YQWork 主窗口上方
            ShowInTaskbar = true;
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Brand.Teal, Brand.TealDark, 90),
                Margin = new Thickness(14),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 22, ShadowDepth = 2, Opacity = 0.3, Color = System.Windows.Media.Colors.Black
                }
            };

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40, 0, 40, 0) };
            var logoBox = new Border
            {
                Width = 68, Height = 68, CornerRadius = new CornerRadius(34),
                Background = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var logo = Brand.LoadLogo();
            if (logo != null)
                logoBox.Child = new Image
                {
                    Source = logo, Width = 42, Height = 42,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
            stack.Children.Add(logoBox);

            var verText = string.IsNullOrEmpty(targetVersion) ? "正在安装更新" : "正在安装 V" + targetVersion;
            stack.Children.Add(new TextBlock
            {
                Text = verText, FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            });
            _status = new TextBlock
            {
                Text = "更新完成后会自动打开，请稍候…", FontSize = 12,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
            };
            stack.Children.Add(_status);

            _bar = new ProgressBar
            {
                IsIndeterminate = false, Minimum = 0, Maximum = 100, Value = 3,
                Height = 5, Width = 300, Margin = new Thickness(0, 20, 0, 0),
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(68, 255, 255, 255)),
                BorderThickness = new Thickness(0)
            };
            stack.Children.Add(_bar);
            card.Child = stack;
            Content = card;

            // 记录目标目录与体积，便于用「已写入/总量」驱动进度
            if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
            {
                try
                {
                    _installDir = installDir;
                    // _installDir is set only here, so polling happens only for a directory that
                    // existed and had files at construction.
                    _expectedBytes = DirSize(_installDir);
                }
                catch { }
            }
            // An empty or missing directory gives zero, so there is no total to measure against
            // and the bar just animates.
            if (_expectedBytes <= 0) _bar.IsIndeterminate = true;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => Watch();
            _timer.Start();
        }

        /// <summary>
        /// Sums file lengths under root recursively. Files whose length can't be read are skipped,
        /// and a failed listing returns 0, so the method never throws.
        /// </summary>
        private static long DirSize(string root)
        {
            long total = 0;
            try
            {
                foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        private void Watch()
        {
            _ticks++;
            // Closes the window after 300 ticks even if the restart is never observed.
            if (_ticks > 300)
            {
                _timer.Stop();
                Close();
                return;
            }

            // 进度：已写入总量 / 体积 → 平滑推进（最高 97，真正完成由 YQWork 进程出现后拉到 100）
            if (_expectedBytes > 0 && (_ticks % 3) == 0)
            {
                long cur = DirSize(_installDir);
                // Example: with 200 MB expected, 50 MB on disk gives 25; 1 MB gives 0.5, raised to
                // 3; 250 MB gives 125, held at 97, so only the process check reaches 100.
                double pct = Math.Max(3, Math.Min(97, cur * 100.0 / _expectedBytes));
                _bar.Value = pct;
                // Integer division truncates to whole megabytes; for example, 1,572,864 bytes
                // shows as 1 MB.
                _status.Text = string.Format("已写入 {0} MB / 约 {1} MB，完成后会自动打开", cur / (1024 * 1024), _expectedBytes / (1024 * 1024));
            }

            int running = 0;
            // A failed lookup leaves the count at zero, which also counts as having seen no
            // process.
            try { running = Process.GetProcessesByName("YQWork").Length; } catch { }

            // Requiring a zero first means an instance already running when the window opens is
            // not taken as the restarted one.
            if (!_sawZero)
            {
                if (running == 0) _sawZero = true;
            }
            else if (running > 0)
            {
                _timer.Stop();
                _bar.Value = 100;
                _status.Text = "更新完成，正在打开…";
                // The completed state stays visible for two seconds before the window closes.
                var linger = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                linger.Tick += (s, e) => { linger.Stop(); Close(); };
                linger.Start();
            }
        }
    }
}
