/*
 * Holds the display state for a group of imported bin files: a joined file-name string, device ID,
 * sensor range and firmware version as text, and the list of import paths. Each setter compares
 * against the stored value first, using ordinal comparison for strings and Equals for the list. It
 * raises OnPropertyChanged only on a real change, so bound views refresh once per change and not
 * on repeated assignments of the same value.
 */
using AccLib.ViewModels;
using System.Collections.Generic;

namespace AccLib
{
    public class BinFileCollectionViewModel : BaseViewModel
    {
        private readonly MainWindowViewModel _vm;
        private string _fileNames;
        private string _deviceID;
        private string _sensorRange;
        private string _fwVersion;
        private List<string> _importPaths;

        public BinFileCollectionViewModel(MainWindowViewModel vm)
        {
            // Kept for the lifetime of this object; the constructor does not check it for null.
            _vm = vm;
            // Starts with an empty list so callers can add paths without a null check; assigning
            // through the setter raises one ImportPaths notification.
            ImportPaths = new List<string>();
        }

        public string FileNames
        {
            get => _fileNames;
            set
            {
                if (string.Equals(_fileNames, value, System.StringComparison.Ordinal)) return;
                _fileNames = value;
                OnPropertyChanged(nameof(FileNames));
            }
        }
        public string DeviceID
        {
            get => _deviceID;
            set
            {
                if (string.Equals(_deviceID, value, System.StringComparison.Ordinal)) return;
                _deviceID = value;
                OnPropertyChanged(nameof(DeviceID));
            }
        }

        public string SensorRange
        {
            get => _sensorRange;
            set
            {
                if (string.Equals(_sensorRange, value, System.StringComparison.Ordinal)) return;
                _sensorRange = value;
                OnPropertyChanged(nameof(SensorRange));
            }
        }
        public string FwVersion
        {
            get => _fwVersion;
            set
            {
                if (string.Equals(_fwVersion, value, System.StringComparison.Ordinal)) return;
                _fwVersion = value;
                OnPropertyChanged(nameof(FwVersion));
            }
        }
        public List<string> ImportPaths
        {
            get => _importPaths;
            set
            {
                // Equals on a List compares references, so adding to or clearing the current list
                // raises no notification; only assigning a different list instance does.
                if (Equals(_importPaths, value)) return;
                _importPaths = value;
                OnPropertyChanged(nameof(ImportPaths));
            }
        }
    }
}
