// Stand-in for MahApps.Metro's ThemeManager (MahApps.Metro is not served by NuGet here).
// Only DetectAppStyle, which App.OnStartup calls; the main window is a plain WPF Window, so no theme is applied.
using System.Collections.Generic;
using System.Windows;

namespace MahApps.Metro
{
    public static class ThemeManager
    {
        /// <summary>
        /// Returns the resource dictionaries merged into the application's resources, where a theme of the application would stand
        /// </summary>
        public static IEnumerable<ResourceDictionary> DetectAppStyle(Application application)
        {
            return application.Resources.MergedDictionaries;
        }
    }
}
