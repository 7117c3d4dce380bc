/*
 * Holds one row of plot data (a time offset in seconds, an optional value array and its sample
 * rate) and has a static helper that formats a number of seconds as a clock time.
 */
using System;


namespace AccLib.Model
{
    public class DataLine
    {
        /// <summary>
        /// With this constructor, Data stays null and SampleRate stays zero.
        /// </summary>
        public DataLine(double time)
        {
            Time = time;
        }

        public DataLine(double[] data, double time, ushort sampleRate)
        {
            Time = time;
            Data = data;
            SampleRate = sampleRate;
        }

        /// <summary>
        /// Time [s], measured from the startTime of the plotting area 
        /// </summary>
        public double Time { get; set; }

        public ushort SampleRate { get; set; }

        public double[] Data { get; set; }//Acc or mag or Activity

        /// <summary>
        /// Only the hours, minutes, seconds and milliseconds parts of the TimeSpan are printed, so
        /// whole days are dropped. For example, 90061.5 s gives 01:01:01, or 01:01:01:500 with
        /// milliseconds. If millisecondsSeparated is set and signBeforeMilliSecs is ".", the result
        /// is 01:01:01.500.
        /// </summary>
        public static string Seconds2DayTime(double seconds, string signBeforeMilliSecs, bool includeMilliSeconds, bool millisecondsSeparated = false)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);

            if (includeMilliSeconds)
            {
                if (millisecondsSeparated)
                    return string.Format("{0:D2}:{1:D2}:{2:D2}{4}{3:D3}", t.Hours, t.Minutes, t.Seconds, t.Milliseconds, signBeforeMilliSecs);
                else
                    return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D3}", t.Hours, t.Minutes, t.Seconds, t.Milliseconds);
            }
            else
            {
                return string.Format("{0:D2}:{1:D2}:{2:D2}", t.Hours, t.Minutes, t.Seconds);
            }
        }

    }
}
