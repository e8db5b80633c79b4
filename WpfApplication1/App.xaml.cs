/*
 * Sets up process-wide state before the WPF startup continues: DPI awareness, a ru-RU culture with
 * dot separators, then settings, shared resources and the flags taken from command-line arguments.
 */
using DataConnector;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace WpfApplication1
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        protected override void OnStartup(StartupEventArgs e)
        {
            // SetProcessDPIAware exists from Windows major version 6 onward, so older systems skip
            // the call.
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                SetProcessDPIAware();
            }

            // ru-RU is kept, but its separators become '.', so 1.5 formats and parses with a dot
            // on this thread and, through DefaultThreadCurrentCulture, on threads created later.
            var customCulture = new CultureInfo("ru-RU");
            customCulture.NumberFormat.PercentDecimalSeparator = ".";
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
            customCulture.NumberFormat.CurrencyDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = customCulture;
            Thread.CurrentThread.CurrentUICulture = customCulture;
            CultureInfo.DefaultThreadCurrentCulture = customCulture;
            FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
            
            var settings = Settings.Load();
            SharedResources.Init();
            SharedResources.res = new SharedResources();
            
            // Contains compares whole arguments exactly and case-sensitively, so '/DEBUG' or
            // '/debug=1' leaves the flag off.
            if (e.Args.Contains("/debug"))
            {
                SharedResources.IsDebugMode = true;
            }

            if (e.Args.Contains("/fakeThread"))
            {
                SharedResources.UseFakeThread = true;
            }

            SharedResources.res.settings = settings;
            

            base.OnStartup(e);
        }
    }
}
