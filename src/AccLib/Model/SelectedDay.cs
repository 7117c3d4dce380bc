/*
 * Loads one calendar day of sensor data from the view model's bin files and turns it into
 * delimited text lines for export. GetDataFromBinFiles walks the bin files in parallel, finds each
 * file's sector that starts Date, and has GetData fill the DailyDataSet property matching the
 * file's data type. ProcessedData2StringBuilder and ActivityData2StringBuilder then read those
 * sets together with the export options to write one line per interval, skipping intervals with
 * nothing recorded, and reset ExportedLinesCount each time. Date must be set and the data loaded
 * before either builder runs.
 */
using AccLib.ViewModels;
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace AccLib.Model
{
	public class SelectedDay
	{
		#region attributes
		/// <summary>
		/// Shared view model that supplies the bin files, the interval size and every export option
		/// read below.
		/// </summary>
		MainWindowViewModel _vm;
		#endregion

		#region constructors
		public SelectedDay(MainWindowViewModel vm)
		{
			_vm = vm;
			// Every property starts with a DailyDataSet so the builders can test Exist on a data
			// type that no bin file supplies.
			DailyAccTmpSet = new DailyDataSet();
			DailyMagTmpSet = new DailyDataSet();
			DailyAccSet = new DailyDataSet();
			DailyMagSet = new DailyDataSet();
			DailyPresSet = new DailyDataSet();
			DailyLightSet = new DailyDataSet();
			DailyTempSet = new DailyDataSet();
		}
		#endregion

		#region properties
		/// <summary>
		/// The day to export
		/// </summary>
		public DateTime Date { get; set; }

		/// <summary>
		/// The daily acceleration dataset with temperature
		/// </summary>
		public DailyDataSet DailyAccTmpSet { get; set; }

		/// <summary>
		/// The daily acceleration dataset if DailyAccTmpSet.Exist = FALSE
		/// </summary>
		public DailyDataSet DailyAccSet { get; set; }

		/// <summary>
		/// The daily magnetometer dataset with temperature
		/// </summary>
		public DailyDataSet DailyMagTmpSet { get; set; }

		/// <summary>
		/// The daily magnetometer dataset if DailyMagTmpSet.Exist = FALSE
		/// </summary>
		public DailyDataSet DailyMagSet { get; set; }

		/// <summary>
		/// The daily air pressure dataset
		/// </summary>
		public DailyDataSet DailyPresSet { get; set; }

		/// <summary>
		/// The daily light dataset
		/// </summary>
		public DailyDataSet DailyLightSet { get; set; }

		/// <summary>
		/// The daily temperature dataset
		/// </summary>
		public DailyDataSet DailyTempSet { get; set; }

		/// <summary>
		/// Counter for exported lines in StringBuilder
		/// </summary>
		public UInt32 ExportedLinesCount { get; set; }
		#endregion

		#region methods
		/// <summary>
		/// Reads the bin files of the current day into DailyDataSet objects
		/// </summary>
		/// <param name="getDataForExport">if TRUE only the datasets selected for export are read</param>
		public void GetDataFromBinFiles(bool getDataForExport = false)
		{
			// Each file assigns only the property for its own data type, so the files can be read
			// concurrently.
			Parallel.ForEach(_vm.BinFiles, binFile =>
			 {
				 // find the first sector of the selected day
				 int i = 0;
				 // Stops at the first entry whose date is not before Date, which relies on the
				 // entries being in ascending order; with entries for 3, 4 and 6 May and Date on 5
				 // May, i ends on the 6 May entry and the equality test below rejects the file.
				 // Date needs no time part, or the equality never holds.
				 while (i < binFile.FirstSectorsOfDay.Count && binFile.FirstSectorsOfDay[i].StartTime.Date < this.Date) { i++; }

				 // if a day exist in the bin file
				 if (i < binFile.FirstSectorsOfDay.Count && binFile.FirstSectorsOfDay[i].StartTime.Date == this.Date)
				 {
					 // The data type decides which of the seven sets this file fills; unknown
					 // types are ignored.
					 switch (binFile.BinFileHeader.DataType)
					 {
						 case DataSector.EnumDataType.VPAcc:
							 // Without export everything is loaded; for export the file is read
							 // only if a selected column needs it, and this combined set also
							 // feeds the temperature column.
							 if (getDataForExport == false || (getDataForExport && (_vm.ExportVm.IsAccXYZExported || _vm.ExportVm.IsTemperatureExported || _vm.ExportVm.IsAccAbsoluteExported || _vm.ExportVm.IsAccVarianceExported || _vm.ExportVm.IsActivityDataExported)))
							 {
								 // The activity flag only matters when getDataForExport is true,
								 // because GetData checks both.
								 DailyAccTmpSet = GetData(_vm, binFile, i, _vm.ExportVm.IsAccAbsoluteExported, _vm.ExportVm.IsAccVarianceExported, _vm.ExportVm.IsActivityDataExported, getDataForExport);
							 }
							 break;
						 case DataSector.EnumDataType.VPMag:
							 if (getDataForExport == false || (getDataForExport && (_vm.ExportVm.IsMagXYZExported || _vm.ExportVm.IsTemperatureExported || _vm.ExportVm.IsMagAbsoluteExported || _vm.ExportVm.IsMagVarianceExported)))
							 {
								 // Magnetometer data never produces activity values, so false is
								 // passed for that step.
								 DailyMagTmpSet = GetData(_vm, binFile, i, _vm.ExportVm.IsMagAbsoluteExported, _vm.ExportVm.IsMagVarianceExported, false, getDataForExport);
							 }
							 break;
						 case DataSector.EnumDataType.VMAcc:
							 // This set has no temperature channel, so the temperature option does
							 // not trigger it.
							 if (getDataForExport == false || (getDataForExport && (_vm.ExportVm.IsAccXYZExported || _vm.ExportVm.IsAccAbsoluteExported || _vm.ExportVm.IsAccVarianceExported || _vm.ExportVm.IsActivityDataExported)))
							 {
								 DailyAccSet = GetData(_vm, binFile, i, _vm.ExportVm.IsAccAbsoluteExported, _vm.ExportVm.IsAccVarianceExported, _vm.ExportVm.IsActivityDataExported, getDataForExport);
							 }
							 break;
						 case DataSector.EnumDataType.VMMag:
							 if (getDataForExport == false || (getDataForExport && (_vm.ExportVm.IsMagXYZExported || _vm.ExportVm.IsMagAbsoluteExported || _vm.ExportVm.IsMagVarianceExported)))
							 {
								 DailyMagSet = GetData(_vm, binFile, i, _vm.ExportVm.IsMagAbsoluteExported, _vm.ExportVm.IsMagVarianceExported, false, getDataForExport);
							 }
							 break;
						 case DataSector.EnumDataType.VMPres:
							 if (getDataForExport == false || (getDataForExport && _vm.ExportVm.IsPressureExported))
							 {
								 // Pressure, light and temperature sets need no absolutes,
								 // variances or activity.
								 DailyPresSet = GetData(_vm, binFile, i, false, false, false, getDataForExport);
							 }
							 break;
						 case DataSector.EnumDataType.VMLight:
							 if (getDataForExport == false || (getDataForExport && _vm.ExportVm.IsLightExported))
							 {
								 DailyLightSet = GetData(_vm, binFile, i, false, false, false, getDataForExport);
							 }
							 break;
						 case DataSector.EnumDataType.VMTemp:
							 if (getDataForExport == false || (getDataForExport && _vm.ExportVm.IsTemperatureExported))
							 {
								 DailyTempSet = GetData(_vm, binFile, i, false, false, false, getDataForExport);
							 }
							 break;
						 default:
							 break;
					 }
				 }

			 });
		}

		/// <summary>
		/// Converts the calculated daily values into a StringBuilder in memory
		/// </summary>
		/// <returns>A StringBuilder object with a line for every (reduced) interval of the day</returns>
		public StringBuilder ProcessedData2StringBuilder()
		{
			StringBuilder sb = new StringBuilder();
			// The current culture's list separator is the column delimiter, for example ',' or ';'
			// depending on regional settings.
			string listSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
			// The arrays are fetched once here instead of on every pass of the loop.
			var reducedAccTmp = DailyAccTmpSet.ReducedData;
			var reducedAcc = DailyAccSet.ReducedData;
			var reducedMagTmp = DailyMagTmpSet.ReducedData;
			var reducedMag = DailyMagSet.ReducedData;
			var reducedTemp = DailyTempSet.ReducedData;
			var reducedPres = DailyPresSet.ReducedData;
			var reducedLight = DailyLightSet.ReducedData;
			var absolutesAccTmp = DailyAccTmpSet.Absolutes;
			var absolutesAcc = DailyAccSet.Absolutes;
			var absolutesMagTmp = DailyMagTmpSet.Absolutes;
			var absolutesMag = DailyMagSet.Absolutes;
			var variancesAccTmp = DailyAccTmpSet.Variances;
			var variancesAcc = DailyAccSet.Variances;
			var variancesMagTmp = DailyMagTmpSet.Variances;
			var variancesMag = DailyMagSet.Variances;
			ExportedLinesCount = 0;

			// Create a string builder
			for (int i = 0; i < Globals.SecondsInDay / _vm.IntervalSizeSeconds; i++)
			{
				// One pass per interval: if SecondsInDay is 86400 and the interval is 60 seconds,
				// i runs from 0 to 1439. The flag turns true only when a selected column has a
				// recorded value for interval i.
				bool isDataRecorded = false;
				string strLine = "";

				// Yearly and monthly split files hold many days, so each line starts with the
				// month and day or just the day; other split options add no date column.
				if (_vm.ExportVm.FileSplitOption == ExportViewModel.EnumFileSplitOptions.Yearly)
				{
					strLine += Date.ToString("MM/dd") + listSeparator;
				}
				else if (_vm.ExportVm.FileSplitOption == ExportViewModel.EnumFileSplitOptions.Monthly)
				{
					strLine += Date.ToString("dd") + listSeparator;
				}

				// The interval start in seconds from midnight, for example i = 90 with a 60-second
				// interval gives 5400.
				strLine += DataLine.Seconds2DayTime(i * _vm.IntervalSizeSeconds, listSeparator, _vm.ExportVm.IsProcessedDataExported == false, true);

				// acceleration x, y, z
				if (_vm.ExportVm.IsAccXYZExported)
				{
					// The set that carries temperature is preferred; if neither acceleration set
					// exists, no columns are added at all.
					if (DailyAccTmpSet.Exist)
					{
						if (reducedAccTmp[i] != null)
						{
							strLine += listSeparator + reducedAccTmp[i].Data[0].ToString("F2") + listSeparator + reducedAccTmp[i].Data[1].ToString("F2") + listSeparator + reducedAccTmp[i].Data[2].ToString("F2");
							isDataRecorded = true;
						}
						else
						{
							// Three bare separators keep later columns in place when this interval
							// has no sample.
							strLine += listSeparator + listSeparator + listSeparator;
						}
					}
					else if (DailyAccSet.Exist)
					{
						if (reducedAcc[i] != null)
						{
							strLine += listSeparator + reducedAcc[i].Data[0].ToString("F2") + listSeparator + reducedAcc[i].Data[1].ToString("F2") + listSeparator + reducedAcc[i].Data[2].ToString("F2");
							isDataRecorded = true;
						}
						else
						{
							strLine += listSeparator + listSeparator + listSeparator;
						}
					}
				}

				// absolute
				if (_vm.ExportVm.IsAccAbsoluteExported)
				{
					if (DailyAccTmpSet.Exist)
					{
						// Absolutes are read without a null test, but only a recorded reduced
						// sample marks the line as holding data, so an absolute alone never keeps
						// a line.
						strLine += listSeparator + absolutesAccTmp[i].ToString("F2", CultureInfo.CurrentCulture);
						if (reducedAccTmp[i] != null) isDataRecorded = true;
					}
					else if (DailyAccSet.Exist)
					{
						strLine += listSeparator + absolutesAcc[i].ToString("F2", CultureInfo.CurrentCulture);
						if (reducedAcc[i] != null) isDataRecorded = true;
					}
				}

				// variance
				if (_vm.ExportVm.IsAccVarianceExported)
				{
					if (DailyAccTmpSet.Exist)
					{
						// Variances use three decimals, absolutes two.
						strLine += listSeparator + variancesAccTmp[i].ToString("F3", CultureInfo.CurrentCulture);
						if (reducedAccTmp[i] != null) isDataRecorded = true;
					}
					else if (DailyAccSet.Exist)
					{
						strLine += listSeparator + variancesAcc[i].ToString("F3", CultureInfo.CurrentCulture);
						if (reducedAcc[i] != null) isDataRecorded = true;
					}
				}

				// magnetometer x, y, z
				if (_vm.ExportVm.IsMagXYZExported)
				{
					// Whenever the temperature set is missing, the plain magnetometer values are
					// used, with empty columns for intervals without a value.
					if (DailyMagTmpSet.Exist)
					{
						if (reducedMagTmp[i] != null)
						{
							strLine += listSeparator + reducedMagTmp[i].Data[0].ToString("F3") + listSeparator + reducedMagTmp[i].Data[1].ToString("F3") + listSeparator + reducedMagTmp[i].Data[2].ToString("F3");
							isDataRecorded = true;
						}
						else strLine += listSeparator + listSeparator + listSeparator;
					}
					else if (reducedMag[i] != null)
					{
						strLine += listSeparator + reducedMag[i].Data[0].ToString("F3") + listSeparator + reducedMag[i].Data[1].ToString("F3") + listSeparator + reducedMag[i].Data[2].ToString("F3");
						isDataRecorded = true;
					}
					else
					{
						strLine += listSeparator + listSeparator + listSeparator;
					}
				}

				// microtesla
				if (_vm.ExportVm.IsMagAbsoluteExported)
				{
					if (DailyMagTmpSet.Exist)
					{
						strLine += listSeparator + absolutesMagTmp[i].ToString("F2", CultureInfo.CurrentCulture);
						if (reducedMagTmp[i] != null) isDataRecorded = true;
					}
					else if (DailyMagSet.Exist)
					{
						strLine += listSeparator + absolutesMag[i].ToString("F2", CultureInfo.CurrentCulture);
						if (reducedMag[i] != null) isDataRecorded = true;
					}
				}

				// variance
				if (_vm.ExportVm.IsMagVarianceExported)
				{
					if (DailyMagTmpSet.Exist)
					{
						strLine += listSeparator + variancesMagTmp[i].ToString("F3", CultureInfo.CurrentCulture);
						if (reducedMagTmp[i] != null) isDataRecorded = true;
					}
					else if (DailyMagSet.Exist)
					{
						strLine += listSeparator + variancesMag[i].ToString("F3", CultureInfo.CurrentCulture);
						if (reducedMag[i] != null) isDataRecorded = true;
					}
				}

				// temperature
				if (_vm.ExportVm.IsTemperatureExported)
				{
					// Temperature comes from the acceleration set's fourth value, then from the
					// magnetometer set's fourth value, then from the dedicated temperature set's
					// first value, which alone is rounded to one decimal.
					if (DailyAccTmpSet.Exist)
					{
						if (reducedAccTmp[i] != null)
						{
							strLine += listSeparator + reducedAccTmp[i].Data[3].ToString();
							isDataRecorded = true;
						}
						else strLine += listSeparator;
					}
					else if (DailyMagTmpSet.Exist)
					{
						if (reducedMagTmp[i] != null)
						{
							strLine += listSeparator + reducedMagTmp[i].Data[3].ToString();
							isDataRecorded = true;
						}
						else strLine += listSeparator;
					}
					else if (DailyTempSet.Exist)
					{
						if (reducedTemp[i] != null)
						{
							strLine += listSeparator + reducedTemp[i].Data[0].ToString("F1", CultureInfo.CurrentCulture);
							isDataRecorded = true;
						}
						else strLine += listSeparator;
					}
				}

				// air pressure
				if (_vm.ExportVm.IsPressureExported)
				{
					// Pressure is written with four decimals and an empty column when the interval
					// has no value.
					if (reducedPres[i] != null)
					{
						strLine += listSeparator + reducedPres[i].Data[0].ToString("F4", CultureInfo.CurrentCulture);
						isDataRecorded = true;
					}
					else strLine += listSeparator;
				}

				// light intensity
				if (_vm.ExportVm.IsLightExported)
				{
					if (reducedLight[i] != null)
					{
						strLine += listSeparator + reducedLight[i].Data[0].ToString("F2", CultureInfo.CurrentCulture);
						isDataRecorded = true;
					}
					else strLine += listSeparator;
				}

				// Lines where every selected column is empty are dropped, so ExportedLinesCount
				// can be lower than the number of intervals.
				if (isDataRecorded == true)
				{
					sb.AppendLine(strLine);
					ExportedLinesCount++;
				}
			}
			return sb;
		}

		/// <summary>
		/// Converts the calculated activity data into a StringBuilder in memory
		/// </summary>
		/// <returns>A StringBuilder object with a line for every activity interval (288 x 5 min) of the day</returns>
		public StringBuilder ActivityData2StringBuilder()
		{
			StringBuilder sb = new StringBuilder();
			string listSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
			ExportedLinesCount = 0;

			// Create a string builder
			for (int i = 0; i < 288; i++)
			{
				bool isDataRecorded = false;
				string strLine = "";

				// strLine is still empty here, so assigning rather than appending gives the same
				// result.
				if (_vm.ExportVm.FileSplitOption == ExportViewModel.EnumFileSplitOptions.Yearly) strLine = Date.ToString("MM/dd") + listSeparator; else if (_vm.ExportVm.FileSplitOption == ExportViewModel.EnumFileSplitOptions.Monthly) strLine = Date.ToString("dd") + listSeparator;

				// acceleration x, y, z
				if (_vm.ExportVm.IsActivityDataExported)
				{
					// The time column comes from the activity entry itself, not from the loop
					// index; both acceleration sets are checked independently, so both can add
					// columns to one line.
					if (DailyAccTmpSet.Exist)
					{
						if (DailyAccTmpSet.Activities[i] != null)
						{
							strLine += DataLine.Seconds2DayTime(DailyAccTmpSet.Activities[i].Time, listSeparator, false, false);
							strLine += listSeparator + DailyAccTmpSet.Activities[i].Data[0].ToString() + listSeparator + DailyAccTmpSet.Activities[i].Data[1].ToString() + listSeparator + DailyAccTmpSet.Activities[i].Data[2].ToString();
							isDataRecorded = true;
						}
						else
						{
							// Three separators stand in for the missing entry's values.
							strLine += listSeparator + listSeparator + listSeparator;
						}
					}

					if (DailyAccSet.Exist)
					{
						if (DailyAccSet.Activities[i] != null)
						{
							strLine += DataLine.Seconds2DayTime(DailyAccSet.Activities[i].Time, listSeparator, false, false);
							strLine += listSeparator + DailyAccSet.Activities[i].Data[0].ToString() + listSeparator + DailyAccSet.Activities[i].Data[1].ToString() + listSeparator + DailyAccSet.Activities[i].Data[2].ToString();
							isDataRecorded = true;
						}
						else
						{
							strLine += listSeparator + listSeparator + listSeparator;
						}
					}
				}

				// Only slots holding at least one activity entry are written and counted.
				if (isDataRecorded == true)
				{
					sb.AppendLine(strLine);
					ExportedLinesCount++;
				}
			}
			return sb;
		}

		private DailyDataSet GetData(MainWindowViewModel _vm, BinFile binFile, int pos, bool calculateAbsolute, bool calculateVariance, bool calculateActivity, bool getDataForExport)
		{
			// The set is linked to this SelectedDay and starts at the file's first sector of the
			// day; unprocessed data is always read first.
			DailyDataSet dailySet = new DailyDataSet(binFile, this);
			dailySet.FirstSector = binFile.FirstSectorsOfDay[pos];
			dailySet.GetUnprocessedData();
			// Activity values are computed only for an export that asks for them; on that path the
			// processed interval data is not computed.
			if (getDataForExport && calculateActivity) dailySet.GetActivityData(); else
			{
				// The interval size in samples is the interval length times the sample rate, for
				// example 60 seconds at a rate of 25 gives 1500.
				dailySet.IntervalSize = _vm.IntervalSizeSeconds * dailySet.FirstSector.SampleRate;
				dailySet.GetProcessedData(_vm.IntervalSizeSeconds, getDataForExport, calculateAbsolute, calculateVariance);
			}
			return dailySet;
		}
		#endregion
	}
}
