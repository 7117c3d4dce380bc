/*
 * Wraps a named list of OxyPlot DataPoints for one plot series, together with selection and
 * visibility flags. Each setter raises OnPropertyChanged only when the value actually changes. The
 * constructor sets both flags false, so a new line starts hidden and unselected until a caller
 * changes them.
 */
using OxyPlot;
using System.Collections.Generic;

namespace AccLib.ViewModels
{
    public class DataPointLines : BaseViewModel
    {
        private string _name;
        private List<DataPoint> _line;
        private bool _isSelected;
        private bool _isVisible;

        public DataPointLines(string name, List<DataPoint> dataLine)
        {
            Name = name;
            Line = dataLine;
            IsSelected = false;
            IsVisible = false;
        }

        public string Name
        {
            get => _name;
            set
            {
                if (string.Equals(_name, value, System.StringComparison.Ordinal)) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
        public List<DataPoint> Line
        {
            get => _line;
            set
            {
                // Reference comparison: editing points inside the current list sends no
                // notification; assign a new list to refresh bindings.
                if (Equals(_line, value)) return;
                _line = value;
                OnPropertyChanged(nameof(Line));
            }
        }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }
}
