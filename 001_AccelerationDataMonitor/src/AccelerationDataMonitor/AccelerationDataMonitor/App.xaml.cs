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
            var theme = ThemeManager.DetectAppStyle(Current);
            base.OnStartup(e);
        }
    }
}
