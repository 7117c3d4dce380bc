/*
 * Provides one shared log4net logger, named after LogHelper, for the library.
 */
using log4net;
using System.Reflection;
namespace AccLib
{
    public class LogHelper
    {
        public static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
