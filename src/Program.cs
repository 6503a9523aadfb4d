using System;
using System.Windows;

namespace YQWorkSetup
{
    /// <summary>
    /// 入口：无参数为安装向导；--autotest / --uninstall / --updating / --preview 见 README。
    /// </summary>
    public static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string Arg(int i) => args.Length > i ? args[i] : null;
            var mode = Arg(0);

            // UiPreview makes its own Application.
            if (mode == "--preview") return UiPreview.Run(Arg(1) ?? "preview");

            var app = new Application();
            if (mode == "--uninstall") return app.Run(new UninstallWindow(Arg(1) ?? Brand.DefaultInstallDir()));
            if (mode == "--updating") return app.Run(new UpdatingWindow(Arg(1), Arg(2)));

            var setup = new SetupWindow();
            if (mode == "--autotest")
            {
                // The exit code is AutoTestReport's: 0 installed, 1 failed.
                SetupWindow.AutoTestFile = Arg(1) ?? "autotest.json";
                setup.BeginAutoTest();
            }
            return app.Run(setup);
        }
    }
}
