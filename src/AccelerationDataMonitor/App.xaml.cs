using log4net.Config;
using MahApps.Metro;
using System.Windows;

namespace AccelerationDataMonitor
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // log4net reads its appender from App.config before the view model logs "Application started"
            XmlConfigurator.Configure();
            // Logging and the theme are set up before base.OnStartup raises the Startup event.
            ThemeManager.DetectAppStyle(Current);
            base.OnStartup(e);
        }
    }
}
