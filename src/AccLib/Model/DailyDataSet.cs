using System;
using System.Collections.Generic;
using System.Linq;

namespace AccLib.Model
{
	/// <summary>
	/// The data of one bin file for one day, raw and reduced to intervals or to 5-minute activity
	/// </summary>
	public class DailyDataSet
	{
		#region attributes
		private readonly BinFile _binFile;
		private readonly SelectedDay _selectedDay;
		/// <summary>
		/// One shared array of 86400 nulls for every empty set, so its entries must never be
		/// written. Any interval index is below its length.
		/// </summary>
		private static readonly DataLine[] NoData = new DataLine[Globals.SecondsInDay];
		#endregion

		#region constructors
		/// <summary>
		/// An empty dataset: every interval of the day is without data
		/// </summary>
		public DailyDataSet()
		{
			Exist = false;
			// Every interval reads as null, so writers can index this without checking Exist.
			ReducedData = NoData;
		}

		/// <summary>
		/// ReducedData, Absolutes, Variances and Activities stay null until the matching Get method
		/// has run.
		/// </summary>
		public DailyDataSet(BinFile binFile, SelectedDay selectedDay)
		{
			_binFile = binFile;
			_selectedDay = selectedDay;
			Exist = true;
		}
		#endregion

		#region properties
		public bool Exist { get; private set; }

		/// <summary>
		/// The first sector of the day in the bin file
		/// </summary>
		public DataSector FirstSector { get; set; }

		/// <summary>
		/// Number of samples in one interval (interval seconds x sample rate)
		/// </summary>
		public int IntervalSize { get; set; }

		/// <summary>
		/// Every sample of the day, Time in seconds since the start of the day
		/// </summary>
		public List<DataLine> UnprocessedData { get; private set; }

		/// <summary>
		/// The mean of the samples of every interval of the day, null where an interval has no data
		/// </summary>
		public DataLine[] ReducedData { get; private set; }

		/// <summary>
		/// The mean magnitude of x, y, z of every interval
		/// </summary>
		public double[] Absolutes { get; private set; }

		/// <summary>
		/// The variance of the magnitudes of x, y, z of every interval
		/// </summary>
		public double[] Variances { get; private set; }

		/// <summary>
		/// The activity of x, y, z of every 5 minutes of the day, null where there is no data
		/// </summary>
		public DataLine[] Activities { get; private set; }
		#endregion

		#region methods
		/// <summary>
		/// Reads the samples of the day from the first sector of the day on, after those of the day before's last sector that fall on this day
		/// </summary>
		public void GetUnprocessedData()
		{
			// Sectors must be in time order, because the loop stops at the first sector of another
			// day. Lines from the previous day's last sector with Time >= 86400 are shifted down,
			// e.g. 86410 becomes 10.
			UnprocessedData = new List<DataLine>();
			// samples after midnight of the day before's last sector belong to this day
			if (FirstSector.TimePosition > 0 && _binFile.DataSectors[FirstSector.TimePosition - 1].StartTime.Date == _selectedDay.Date.AddDays(-1))
				UnprocessedData.AddRange(_binFile.DataSectors[FirstSector.TimePosition - 1].GetDataLines().Where(line => line.Time >= Globals.SecondsInDay).Select(line => new DataLine(line.Data, line.Time - Globals.SecondsInDay, line.SampleRate)));
			for (int i = FirstSector.TimePosition; i < _binFile.DataSectors.Count && _binFile.DataSectors[i].StartTime.Date == _selectedDay.Date; i++)
			{
				// samples after midnight belong to the next day
				UnprocessedData.AddRange(_binFile.DataSectors[i].GetDataLines().Where(line => line.Time < Globals.SecondsInDay));
			}
		}

		/// <summary>
		/// Reduces the samples of the day to the mean of every interval
		/// </summary>
		public void GetProcessedData(int intervalSizeSeconds, bool getDataForExport, bool calculateAbsolute, bool calculateVariance)
		{
			// Integer division: 60 s gives 1440 intervals. With a size that does not divide 86400
			// the remainder is dropped, and a size of 0 throws.
			int intervals = (int)Globals.SecondsInDay / intervalSizeSeconds;
			ReducedData = new DataLine[intervals];
			Absolutes = new double[intervals];
			Variances = new double[intervals];
			// When not exporting, absolute and variance are always calculated.
			calculateAbsolute |= !getDataForExport;
			calculateVariance |= !getDataForExport;

			// Key = floor(Time / interval size). Keys at or past the last interval are dropped.
			// Intervals without samples stay null in ReducedData and 0 in Absolutes and Variances.
			foreach (var interval in UnprocessedData.GroupBy(line => (int)(line.Time / intervalSizeSeconds)).Where(interval => interval.Key < intervals))
			{
				int i = interval.Key;
				// The channel count is taken from the first sample of the interval.
				double[] means = new double[interval.First().Data.Length];
				for (int j = 0; j < means.Length; j++)
					means[j] = interval.Average(line => line.Data[j]);
				ReducedData[i] = new DataLine(means, i * intervalSizeSeconds, FirstSector.SampleRate);

				// The magnitude needs at least x, y and z.
				if (means.Length < 3 || !(calculateAbsolute || calculateVariance))
					continue;
				var magnitudes = interval.Select(line => Math.Sqrt(line.Data[0] * line.Data[0] + line.Data[1] * line.Data[1] + line.Data[2] * line.Data[2])).ToList();
				double absolute = magnitudes.Average();
				if (calculateAbsolute) Absolutes[i] = absolute;
				// Population variance (divided by n): magnitudes 1 and 3 give mean 2 and variance
				// 1.
				if (calculateVariance) Variances[i] = magnitudes.Average(magnitude => (magnitude - absolute) * (magnitude - absolute));
			}
		}

		/// <summary>
		/// Calculates the activity of x, y, z for every 5 minutes of the day: the mean difference between consecutive samples in 8 bit sensor steps
		/// </summary>
		public void GetActivityData()
		{
			// 288 = 86400 / 300 five-minute slots. Times are always in 0..86399 here, so keys stay
			// in range.
			Activities = new DataLine[288];
			double range = _binFile.DeviceType == BinFile.EnumDeviceType.VertexPlus ? _binFile.VertexPlusSensorRange : FirstSector.Resolution;
			// With a range of 16 g each step is 0.125 g, so a mean difference of 0.5 g gives 4.
			double gPerStep = range / 128.0;

			foreach (var fiveMinutes in UnprocessedData.GroupBy(line => (int)(line.Time / 300)))
			{
				var samples = fiveMinutes.ToList();
				double[] activity = new double[3];
				// A slot with a single sample gets activity 0, 0, 0 instead of null.
				for (int j = 0; j < 3 && samples.Count > 1; j++)
				{
					double meanDifference = Enumerable.Range(1, samples.Count - 1).Average(k => Math.Abs(samples[k].Data[j] - samples[k - 1].Data[j]));
					activity[j] = Math.Min(255, Math.Round(meanDifference / gPerStep));
				}
				Activities[fiveMinutes.Key] = new DataLine(activity, fiveMinutes.Key * 300, FirstSector.SampleRate);
			}
		}
		#endregion
	}
}
