/*
 * Holds shared constants and the Line enumeration of acceleration, magnetic, pressure, light and
 * temperature channels.
 */
using System;

namespace AccLib
{
    public class Globals
    {
        public static readonly DateTime Dt2000 = new DateTime(2000, 1, 1);
        /// <summary>
        /// 1048576 is 2^20.
        /// </summary>
        public static readonly uint MaxRowsInExcelSheet = 1048576;
        /// <summary>
        /// 86400 is 24 × 60 × 60.
        /// </summary>
        public static readonly uint SecondsInDay = 86400;
        public enum Line
        {
            AccX,
            AccY,
            AccZ,
            AccAbsolute,
            AccVariance,
            MagX,
            MagY,
            MagZ,
            MagAbsolute,
            MagVariance,
            Pressure,
            Light,
            Temperature
        }
    }
}
