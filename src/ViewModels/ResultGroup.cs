using System.Collections.Generic;
using System.ComponentModel;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// The decoded result of one read (poll command or predefined command) shown on a card. A card
    /// keeps one group per function code and start address.
    /// </summary>
    public class ResultGroup : INotifyPropertyChanged
    {
        private bool _isFailed;

        public string CommandName { get; set; }
        public byte FunctionCode { get; set; }
        public ushort StartAddress { get; set; }
        public int RegisterCount { get; set; }
        public List<ResultField> Fields { get; set; } = new List<ResultField>();

        /// <summary>Same rule as MakeKey, e.g. "04:0000".</summary>
        public string Key { get { return MakeKey(FunctionCode, StartAddress); } }

        /// <summary>Set when the last read of this group failed; a new result replaces the group.</summary>
        public bool IsFailed
        {
            get { return _isFailed; }
            set
            {
                if (_isFailed == value) return;
                _isFailed = value;
                OnPropertyChanged("IsFailed");
            }
        }

        public static string MakeKey(byte functionCode, ushort startAddress)
        {
            return string.Format("{0:X2}:{1:X4}", functionCode, startAddress);
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One decoded register value. A bit-field register lists its bit fields in SubFields.
    /// IsOverRange and IsAlarming are set after the field is shown, so they notify.
    /// </summary>
    public class ResultField : INotifyPropertyChanged
    {
        private bool _isOverRange;
        private bool _isAlarming;

        public string Name { get; set; }
        public ushort Address { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public bool IsNumeric { get; set; }
        public List<ResultField> SubFields { get; private set; } = new List<ResultField>();

        public bool IsOverRange
        {
            get { return _isOverRange; }
            set
            {
                if (_isOverRange == value) return;
                _isOverRange = value;
                OnPropertyChanged("IsOverRange");
            }
        }

        public bool IsAlarming
        {
            get { return _isAlarming; }
            set
            {
                if (_isAlarming == value) return;
                _isAlarming = value;
                OnPropertyChanged("IsAlarming");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
