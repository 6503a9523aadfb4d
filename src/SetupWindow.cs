/*
 * Runs a borderless WPF install wizard that swaps three views inside one content host: a home view
 * with a quick-install button and a hidden custom-path panel, a progress view with a rotating
 * three-slide carousel, and a finish view that launches the installed program. StartInstall drives
 * the flow. It reads a setup file name from a text file on the server, downloads that executable
 * to the temp folder, runs it silently with /S /D=<dir>, and estimates progress from the size of
 * the growing install folder. The _installing flag stops a second run from starting while one is
 * active, and _installDir is shared by the custom panel, the installer arguments and the final
 * launch. When AutoTestFile is set, BeginAutoTest starts the same path without a click, and
 * AutoTestReport writes a small JSON result and ends the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace YQWorkSetup
{
    // 安装向导：
    // Logo+因你而生 → 点「快速安装」→ 青色进度条 + 三条价值文案轮播 → 完成。
    // 后台静默拉取最新版 NSIS 安装包；安装目录默认装机目录，
    // 展开"自定义安装"后可改。整窗无边框、深色标题区/白色控制区（对齐网站视觉与落地文案）。
    public class SetupWindow : Window
    {
        // 极简自动化测试：AutoTestFile 指向 JSON 路径时，安装失败不弹窗，结果落文件。
        public static string AutoTestFile;
        /// <summary>
        /// Queues StartInstall at Loaded priority, so the install begins only after the window has
        /// been laid out, just as a quick-install click would; it installs to the default folder
        /// because the custom panel is never used.
        /// </summary>
        public void BeginAutoTest()
        {
            Dispatcher.BeginInvoke(new Action(() => { StartInstall(); }), DispatcherPriority.Loaded);
        }
        void AutoTestReport(bool ok, string message)
        {
            // Does nothing outside test mode; in test mode it writes {"ok":...,"message":"..."} to
            // AutoTestFile and then ends the process.
            if (AutoTestFile == null) return;
            // A failed write is swallowed, so the shutdown below still runs and the exit code
            // still carries the result.
            try
            {
                File.WriteAllText(AutoTestFile,
                    "{\"ok\":" + (ok ? "true" : "false") + ",\"message\":\"" +
                    System.Text.RegularExpressions.Regex.Replace(message.Replace("\\", "\\\\").Replace("\"", "'"),
                        "[\\x00-\\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4")) + "\"}");
            }
            catch { }
            // 以明确退出码结束进程。
            Application.Current.Shutdown(ok ? 0 : 1);
        }

        /// <summary>
        /// Single host inside the rounded outer border; each stage replaces its Content instead of
        /// opening a new window.
        /// </summary>
        readonly ContentControl _viewHost = new ContentControl();
        /// <summary>
        /// Starts as the default folder; 立即安装 overwrites it with the path box text, and
        /// StartInstall restores the default if it is empty.
        /// </summary>
        string _installDir = Brand.DefaultInstallDir();

        public SetupWindow()
        {
            Title = "YQWork 安装";
            Width = 640;
            Height = 430;
            // No system frame, allowing transparency, and a transparent background together let
            // the rounded white border and its drop shadow form the visible window; the 14-pixel
            // margin leaves room for the shadow.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var outer = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brushes.White,
                Margin = new Thickness(14),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 22, ShadowDepth = 2, Opacity = 0.30, Color = Colors.Black
                }
            };
            outer.Child = _viewHost;
            Content = outer;
            // Building the home view here also creates _customPanel and _pathBox, which the
            // custom-install toggle and the install button depend on.
            _viewHost.Content = BuildHomeView();
        }

        // 深色 Logo 区右上角的统一极简窗口按钮（参考夸克安装器的右上角 —/✕）：
        // 纯文字、去表面色、细微毛玻璃 hover（半透明白层，避免撞青色背景）。
        UIElement TitleBarButtons(bool confirmClose)
        {
            var wrap = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 10, 0)
            };
            wrap.Children.Add(CaptionButton("─", () => WindowState = WindowState.Minimized));
            wrap.Children.Add(CaptionButton("✕", () =>
            {
                // Asks only for the progress view's buttons and only while an install is running;
                // any answer other than Yes leaves the window open.
                if (confirmClose && _installing)
                {
                    var r = MessageBox.Show(this, "正在安装，确定要退出吗？", "YQWork 安装",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (r != MessageBoxResult.Yes) return;
                }
                Close();
            }));
            return wrap;
        }

        Button CaptionButton(string glyph, Action onClick)
        {
            var b = new Button
            {
                Content = glyph,
                Width = 30,
                Height = 26,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false
            };
            // Hover adds a white layer at alpha 0x33, about 20 percent, so the button lightens
            // over the teal hero without a solid colour.
            b.Template = FlatButtonTemplate(Colors.Transparent,
                Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF), radius: 4);
            b.Click += (_, _) => onClick();
            return b;
        }

        // 视觉规则：主按钮一律扁平实色（主操作=青色实心白字 / 次操作=白底青字），
        // hover 只换纯色，不要描边/渐变/圆角夸张（参考夸克安装器的干净做法）。
        static ControlTemplate FlatButtonTemplate(Color normal, Color hover, double radius)
        {
            // Builds the template in code as a Border named "bd" around a centred
            // ContentPresenter; the setter targets "bd" by name, so hover replaces only that
            // border's background.
            var t = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.BackgroundProperty, new SolidColorBrush(normal));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;
            // IsMouseOver here is read from the templated Button, so hovering anywhere on the
            // button switches the colour.
            var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hover), "bd"));
            t.Triggers.Add(trigger);
            return t;
        }

        Border HeroPanel(UIElement content, bool confirmClose)
        {
            // Only the top corners are rounded, so the header joins the white bottom strip; the
            // 90-degree gradient runs from Teal at the top to TealDark at the bottom.
            var hero = new Border
            {
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = new LinearGradientBrush(Brand.Teal, Brand.TealDark, 90)
            };
            var grid = new Grid();
            // Content and caption buttons share one grid cell, so the buttons overlay the
            // top-right corner of whatever content is passed in.
            grid.Children.Add(content);
            grid.Children.Add(TitleBarButtons(confirmClose));
            hero.Child = grid;
            // 整窗无系统标题栏，拖拽靠 Logo 区。
            hero.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove requires the left button to be down, hence the ButtonState check before
                // calling it.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
            };
            return hero;
        }

        internal static Border LogoBadge(double size)
        {
            // 与网站统一口径：把透明底的品牌图统一放在白色圆角背景里。
            // 图片加载失败仍回退成 YQ 文字（例如旧版打包资源里没有图）。
            var badge = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 1, Opacity = 0.18, Color = Colors.Black
                }
            };
            var img = Brand.LoadLogo();
            // The image fills 62 percent of the badge, so a 92-pixel badge shows about a 57-pixel
            // logo; the text fallback uses 34 percent, about 31 points.
            if (img != null)
            {
                badge.Child = new Image
                {
                    Source = img,
                    Width = size * 0.62,
                    Height = size * 0.62,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            else
            {
                badge.Child = new TextBlock
                {
                    Text = "YQ",
                    FontSize = size * 0.34,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Brand.Teal),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            return badge;
        }

        // inverted=true → 白底青字（深色区上的主操作）；false → 青底白字
        static Button PrimaryButton(string text, double width, Action onClick, bool inverted)
        {
            var btn = new Button
            {
                Content = text,
                Width = width,
                Height = 44,
                FontSize = 16,
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Foreground = inverted ? new SolidColorBrush(Brand.Teal) : Brushes.White,
                BorderThickness = new Thickness(0)
            };
            // Inverted buttons sit on the dark hero, so they are white with a faint grey hover;
            // normal buttons are teal and darken to TealDark on hover.
            var normal = inverted ? Colors.White : Brand.Teal;
            var hover = inverted ? Color.FromRgb(0xEF, 0xF5, 0xF5) : Brand.TealDark;
            btn.Template = FlatButtonTemplate(normal, hover, radius: 6);
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Builds row 0 as the hero with logo, wordmark, tagline and quick-install button, and row
        /// 1 as the white strip with version text, the custom-install toggle and the collapsed path
        /// panel; each call reassigns _customPanel and _pathBox.
        /// </summary>
        public UIElement BuildHomeView()
        {
            var root = new Grid();
            // The hero row takes whatever height the auto-sized bottom row leaves, which is why
            // the toggle also grows the window when the path panel opens.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var logoRow = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            logoRow.Children.Add(LogoBadge(92));
            var brandLine = Brand.WordmarkOrText(30);
            brandLine.Margin = new Thickness(0, 18, 0, 0);
            logoRow.Children.Add(brandLine);
            logoRow.Children.Add(new TextBlock
            {
                Text = "因你而生",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            });
            // Quick install uses _installDir as it stands and ignores any text in the path box;
            // only 立即安装 copies that text in.
            logoRow.Children.Add(PrimaryButton("快速安装", 180, () => StartInstall(), inverted: true));
            ((Button)logoRow.Children[logoRow.Children.Count - 1]).Margin = new Thickness(0, 26, 0, 0);

            var hero = HeroPanel(logoRow, confirmClose: false);
            Grid.SetRow(hero, 0);
            root.Children.Add(hero);

            var bottom = new StackPanel { Background = Brushes.White };
            var meta = new DockPanel { Margin = new Thickness(20, 12, 20, 12), LastChildFill = false };
            var versionText = new TextBlock
            {
                Text = "V" + AppVersion.Value + " · 安装即同意数据仅存本机",
                FontSize = 12,
                Foreground = new SolidColorBrush(Brand.Muted),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(versionText, Dock.Left);
            meta.Children.Add(versionText);

            // Collapsed at first; the 自定义安装 link toggles it.
            _customPanel = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(20, 0, 20, 14)
            };
            var pathRow = new DockPanel { LastChildFill = true };
            var browse = new Button
            {
                Content = "浏览",
                Width = 64,
                Height = 30,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Foreground = new SolidColorBrush(Brand.Ink),
                BorderThickness = new Thickness(0)
            };
            browse.Template = FlatButtonTemplate(Color.FromRgb(0xEF, 0xEF, 0xEA), Color.FromRgb(0xE3, 0xE3, 0xDC), radius: 5);
            var install = new Button
            {
                Content = "立即安装",
                Width = 88,
                Height = 30,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            install.Template = FlatButtonTemplate(Brand.Teal, Brand.TealDark, radius: 5);
            _pathBox = new TextBox
            {
                Text = _installDir,
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                FontSize = 12
            };
            DockPanel.SetDock(browse, Dock.Right);
            DockPanel.SetDock(install, Dock.Right);
            // With LastChildFill the text box, added last, takes the remaining width; install is
            // docked right first, so it sits at the far right with browse to its left.
            pathRow.Children.Add(install);
            pathRow.Children.Add(browse);
            pathRow.Children.Add(_pathBox);
            _customPanel.Children.Add(new TextBlock
            {
                Text = "安装位置",
                FontSize = 12,
                Foreground = new SolidColorBrush(Brand.Muted),
                Margin = new Thickness(0, 0, 0, 6)
            });
            _customPanel.Children.Add(pathRow);
            browse.Click += (_, _) =>
            {
                // Appends a YQWork subfolder to the chosen folder, so picking D:\Apps fills the
                // box with D:\Apps\YQWork.
                using var dlg = new Forms.FolderBrowserDialog { Description = "选择安装位置" };
                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                    _pathBox.Text = System.IO.Path.Combine(dlg.SelectedPath, "YQWork");
            };
            install.Click += (_, _) =>
            {
                // The text is only trimmed; an empty result falls back to the default inside
                // StartInstall.
                _installDir = _pathBox.Text.Trim();
                StartInstall();
            };

            var custom = new TextBlock
            {
                Text = "自定义安装",
                FontSize = 12,
                Foreground = new SolidColorBrush(Brand.Teal),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = null
            };
            custom.MouseLeftButtonUp += (_, _) =>
            {
                _customPanel.Visibility = _customPanel.Visibility == Visibility.Collapsed
                    ? Visibility.Visible : Visibility.Collapsed;
                // 430 matches the constructor height, and 480 adds 50 pixels for the opened path
                // panel.
                Height = _customPanel.Visibility == Visibility.Collapsed ? 430 : 480;
            };
            DockPanel.SetDock(custom, Dock.Right);
            meta.Children.Add(custom);
            bottom.Children.Add(meta);
            bottom.Children.Add(_customPanel);
            Grid.SetRow(bottom, 1);
            root.Children.Add(bottom);
            return root;
        }

        /// <summary>
        /// Created by BuildHomeView; they are null until that view has been built.
        /// </summary>
        StackPanel _customPanel;
        TextBox _pathBox;

        // 三条价值文案（正常人能看懂：核心功能 + 隐私），全程播，4 秒一条
        static readonly string[][] Carousel =
        {
            new[] { "数字员工，开箱即用", "财务助手六道工序全流程验收：勾稽核对、凭证审核、银行对账、期末结账、差异分析、报表编制" },
            new[] { "繁琐的事情，都交给它", "整理文档、核对报表、做 PPT——一句话吩咐，产物直接落到你的文件夹" },
            new[] { "数据只存你自己的电脑", "密钥与工作内容全部保存在本机，卸载重装也不丢失" }
        };

        /// <summary>
        /// Set at the start of StartInstall and cleared only on failure, so after success a second
        /// install cannot start.
        /// </summary>
        bool _installing;
        /// <summary>
        /// Created by BuildProgressView; StartInstall writes to them, so the progress view must be
        /// in place before any status update.
        /// </summary>
        ProgressBar _bar;
        TextBlock _statusText;
        TextBlock _percentText;
        TextBlock _carouselTitle;
        TextBlock _carouselBody;
        DispatcherTimer _carouselTimer;
        /// <summary>
        /// Slide currently shown, advanced by the carousel timer.
        /// </summary>
        int _carouselIndex;

        public UIElement BuildProgressView()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var logoArea = new Grid();
            var waterBrand = Brand.WordmarkOrText(15);
            waterBrand.HorizontalAlignment = HorizontalAlignment.Left;
            waterBrand.VerticalAlignment = VerticalAlignment.Top;
            waterBrand.Margin = new Thickness(20, 16, 0, 0);
            logoArea.Children.Add(waterBrand);
            var carousel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(48, 0, 48, 0)
            };
            // The first slide is shown immediately, so the timer's first tick moves to the second.
            _carouselTitle = new TextBlock
            {
                Text = Carousel[0][0],
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            };
            _carouselBody = new TextBlock
            {
                Text = Carousel[0][1],
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                LineHeight = 22
            };
            carousel.Children.Add(_carouselTitle);
            carousel.Children.Add(_carouselBody);
            logoArea.Children.Add(carousel);
            var hero = HeroPanel(logoArea, confirmClose: true);
            Grid.SetRow(hero, 0);
            root.Children.Add(hero);

            var bottom = new StackPanel { Background = Brushes.White };
            // Range 0 to 100 so the percentages computed in StartInstall can be assigned directly.
            _bar = new ProgressBar
            {
                Height = 6,
                Minimum = 0,
                Maximum = 100,
                Margin = new Thickness(20, 18, 20, 0),
                Foreground = new SolidColorBrush(Brand.Teal),
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xE6)),
                BorderThickness = new Thickness(0)
            };
            var meta = new DockPanel { Margin = new Thickness(20, 8, 20, 14), LastChildFill = false };
            _statusText = new TextBlock { Text = "正在准备…", FontSize = 12, Foreground = new SolidColorBrush(Brand.Muted) };
            _percentText = new TextBlock { Text = "0%", FontSize = 12, Foreground = new SolidColorBrush(Brand.Muted) };
            DockPanel.SetDock(_statusText, Dock.Left);
            DockPanel.SetDock(_percentText, Dock.Right);
            meta.Children.Add(_statusText);
            meta.Children.Add(_percentText);
            bottom.Children.Add(_bar);
            bottom.Children.Add(meta);
            Grid.SetRow(bottom, 1);
            root.Children.Add(bottom);

            // Every 4 seconds the index advances with modulo, so with three slides it runs 1, 2,
            // 0, 1…; the timer starts when the view is built, and StartInstall stops it on success
            // and on failure.
            _carouselTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _carouselTimer.Tick += (_, _) =>
            {
                _carouselIndex = (_carouselIndex + 1) % Carousel.Length;
                _carouselTitle.Text = Carousel[_carouselIndex][0];
                _carouselBody.Text = Carousel[_carouselIndex][1];
            };
            _carouselTimer.Start();
            return root;
        }

        public UIElement BuildFinishView()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Single star row with no bottom strip, so the hero fills the whole card.
            var logoRow = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            logoRow.Children.Add(LogoBadge(92));
            logoRow.Children.Add(new TextBlock
            {
                Text = "安装完成",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            });
            var launch = PrimaryButton("立即启动", 180, () =>
            {
                // Launches YQWork.exe from the same folder StartInstall confirmed it exists in;
                // the window closes whether or not the launch succeeds.
                try { Process.Start(System.IO.Path.Combine(_installDir, "YQWork.exe")); }
                catch { /* 启动失败不阻塞收尾 */ }
                Close();
            }, inverted: true);
            launch.Margin = new Thickness(0, 26, 0, 0);
            logoRow.Children.Add(launch);
            var hero = HeroPanel(logoRow, confirmClose: false);
            // With no white strip below, all four corners are rounded instead of only the top two.
            hero.CornerRadius = new CornerRadius(10);
            Grid.SetRow(hero, 0);
            root.Children.Add(hero);
            return root;
        }

        /// <summary>
        /// Being async void, it must catch every failure itself; the catch below either shows the
        /// error or reports it in test mode.
        /// </summary>
        async void StartInstall()
        {
            // Blocks a second click, or the auto-test, from starting a parallel install.
            if (_installing) return;
            _installing = true;
            if (string.IsNullOrEmpty(_installDir)) _installDir = Brand.DefaultInstallDir();
            // Built before the try block because the status, bar and percent fields it creates are
            // written straight afterwards.
            _viewHost.Content = BuildProgressView();
            try
            {
                _statusText.Text = "正在获取最新版本…";
                using var client = new WebClient();
                // The blocking download runs on a pool thread so the window stays responsive; the
                // trimmed text is used as the setup file name and must contain ".exe" somewhere,
                // case-insensitively.
                var setupName = await Task.Run(() => client.DownloadString("http://203.0.113.10/dist/latest-win.txt").Trim());
                if (string.IsNullOrEmpty(setupName) || setupName.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new Exception("服务器上没有可用的安装包信息");
                // The yqwork- prefix names the temp copy, so setup.exe is saved as
                // %TEMP%\yqwork-setup.exe.
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "yqwork-" + setupName);
                _statusText.Text = "正在下载 " + setupName + "…";

                using var dl = new WebClient();
                dl.DownloadProgressChanged += (s, e) =>
                {
                    // The download fills 0 to 80 of the bar: at 50 percent downloaded the bar
                    // shows 40, and Min caps the value at 80.
                    int pct = Math.Min(80, (int)(e.ProgressPercentage * 0.8));
                    _bar.Value = pct;
                    _percentText.Text = pct + "%";
                    _statusText.Text = string.Format("正在下载… {0:0.0}MB / {1:0.0}MB",
                        e.BytesReceived / 1024.0 / 1024.0, e.TotalBytesToReceive / 1024.0 / 1024.0);
                };
                // Awaiting resumes on the UI thread, so the status writes that follow need no
                // Dispatcher.
                await dl.DownloadFileTaskAsync(new Uri("http://203.0.113.10/dist/" + setupName), tempPath);

                _statusText.Text = "正在安装…";
                _bar.Value = 82;
                _percentText.Text = "82%";
                // /S runs the NSIS installer without UI and /D sets the target folder; NSIS
                // expects /D last and unquoted, so it is appended after /S.
                var psi = new ProcessStartInfo(tempPath, "/S /D=" + _installDir)
                {
                    UseShellExecute = false
                };
                using var proc = Process.Start(psi);
                // 安装阶段用解压体量近似估进度（NSIS 静默安装无进度回报）：82→99。
                await Task.Run(() =>
                {
                    // Polls every 600 ms until the installer exits, because a silent install
                    // reports no progress of its own.
                    while (!proc.HasExited)
                    {
                        System.Threading.Thread.Sleep(600);
                        long bytes = DirSizeSafe(_installDir);
                        // Each 22,000,000 bytes in the target folder adds one point, capped at 17:
                        // 110 MB gives 82 + 5 = 87, and anything from 374 MB up shows 99.
                        int pct = 82 + (int)Math.Min(17, bytes / 22000000);
                        // This loop runs on a pool thread, so the bar is updated through
                        // Dispatcher.Invoke.
                        Dispatcher.Invoke(() => { _bar.Value = pct; _percentText.Text = pct + "%"; });
                    }
                });
                // Deleted as soon as the process exits and before the exit code is checked, so the
                // temp copy is removed even when the installer fails.
                try { File.Delete(tempPath); } catch { /* 清理失败可忽略 */ }
                // Success needs both a zero exit code and YQWork.exe present in the chosen folder.
                if (proc.ExitCode != 0) throw new Exception("安装程序返回错误码 " + proc.ExitCode);
                if (!System.IO.File.Exists(System.IO.Path.Combine(_installDir, "YQWork.exe")))
                    throw new Exception("安装未完成（未找到主程序）");

                if (_carouselTimer != null) _carouselTimer.Stop();
                _bar.Value = 100;
                _percentText.Text = "100%";
                _viewHost.Content = BuildFinishView();
                // Outside test mode this call returns at once and the finish view stays up.
                AutoTestReport(true, "installed to " + _installDir);
            }
            catch (Exception ex)
            {
                // Clearing _installing allows a retry from the rebuilt home view; in test mode the
                // error is written out instead of shown, and the process exits with code 1.
                if (_carouselTimer != null) _carouselTimer.Stop();
                _installing = false;
                if (AutoTestFile != null) { AutoTestReport(false, ex.Message); return; }
                MessageBox.Show(this, "安装失败：" + ex.Message + "\n\n请检查网络后重试。", "YQWork 安装",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                // The rebuilt home view shows the path panel collapsed again, with the box filled
                // from the current _installDir.
                _viewHost.Content = BuildHomeView();
            }
        }

        /// <summary>
        /// Sums the lengths of all files under dir recursively; a missing folder, or any error such
        /// as a file vanishing while the installer writes, returns 0 for that poll.
        /// </summary>
        static long DirSizeSafe(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0;
                long size = 0;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    size += new FileInfo(f).Length;
                return size;
            }
            catch { return 0; }
        }
    }
}
