using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// One card of the poll table: a slave address, its frame interval, its device type, its latest
    /// results and the predefined command chosen on the card.
    /// </summary>
    public class PollTarget : INotifyPropertyChanged
    {
        private string _slaveText = "";
        private string _lastAcceptedSlaveText;
        private string _intervalText = "";
        private DeviceProfile _profile;
        private bool _isOnline;
        private string _lastUpdatedText = "";
        private CommandDefinition _selectedPredefinedCommand;
        private string _predefinedWriteValueText = "";
        private List<BitFieldSelection> _currentBitFieldSelections = new List<BitFieldSelection>();

        public string SlaveText
        {
            get { return _slaveText; }
            set
            {
                if (_slaveText == value) return;
                _slaveText = value;
                // The first address a row gets is given before the table subscribes to it, so it
                // counts as accepted. Later values are accepted only by MarkSlaveTextAccepted.
                if (_lastAcceptedSlaveText == null) _lastAcceptedSlaveText = value;
                OnPropertyChanged("SlaveText");
            }
        }

        /// <summary>The address the poll table last accepted for this row.</summary>
        public string LastAcceptedSlaveText { get { return _lastAcceptedSlaveText; } }

        public void MarkSlaveTextAccepted()
        {
            _lastAcceptedSlaveText = _slaveText;
        }

        public string IntervalText
        {
            get { return _intervalText; }
            set { SetProperty(ref _intervalText, value, "IntervalText"); }
        }

        public DeviceProfile Profile
        {
            get { return _profile; }
            set
            {
                if (ReferenceEquals(_profile, value)) return;
                _profile = value;
                OnPropertyChanged("Profile");
                RefreshDerivedColumns();
            }
        }

        /// <summary>The predefined commands of the card's device type.</summary>
        public ObservableCollection<CommandDefinition> PredefinedCommands
        {
            get { return _profile == null ? null : _profile.PredefinedCommands; }
        }

        public bool IsOnline
        {
            get { return _isOnline; }
            set { SetProperty(ref _isOnline, value, "IsOnline"); }
        }

        public string LastUpdatedText
        {
            get { return _lastUpdatedText; }
            set { SetProperty(ref _lastUpdatedText, value, "LastUpdatedText"); }
        }

        public ObservableCollection<ResultGroup> Results { get; private set; } = new ObservableCollection<ResultGroup>();

        /// <summary>Decoded values by register (bit fields under their field index).</summary>
        public Dictionary<RegisterKey, double> RawValueCache { get; private set; } = new Dictionary<RegisterKey, double>();

        public bool HasResults { get { return Results.Count > 0; } }

        /// <summary>Replaces the group with the same key in place, or appends it.</summary>
        public void UpsertResult(ResultGroup group)
        {
            if (group == null) return;
            for (int i = 0; i < Results.Count; i++)
            {
                if (Results[i].Key == group.Key)
                {
                    Results[i] = group;
                    return;
                }
            }
            Results.Add(group);
        }

        public void ClearResults()
        {
            Results.Clear();
            RawValueCache.Clear();
        }

        public void MarkResultFailed(string key)
        {
            foreach (var g in Results.Where(g => g.Key == key))
                g.IsFailed = true;
        }

        public void MarkAllResultsFailed()
        {
            foreach (var g in Results)
                g.IsFailed = true;
        }

        /// <summary>The first top-level field at this address in a group of this function code, else null.</summary>
        public ResultField FindField(byte functionCode, ushort address)
        {
            foreach (var g in Results)
            {
                if (g.FunctionCode != functionCode || g.Fields == null) continue;
                var field = g.Fields.FirstOrDefault(f => f.Address == address);
                if (field != null) return field;
            }
            return null;
        }

        /// <summary>
        /// Raises what the card derives from its type, and drops a selected command that the type
        /// no longer holds.
        /// </summary>
        public void RefreshDerivedColumns()
        {
            OnPropertyChanged("PredefinedCommands");
            if (_selectedPredefinedCommand != null && (_profile == null || !_profile.PredefinedCommands.Contains(_selectedPredefinedCommand)))
                SelectedPredefinedCommand = null;
        }

        public CommandDefinition SelectedPredefinedCommand
        {
            get { return _selectedPredefinedCommand; }
            set
            {
                if (ReferenceEquals(_selectedPredefinedCommand, value)) return;
                _selectedPredefinedCommand = value;
                OnPropertyChanged("SelectedPredefinedCommand");
                CurrentBitFieldSelections = value == null
                    ? new List<BitFieldSelection>()
                    : value.BitFieldSegments.Select(s => new BitFieldSelection(s)).ToList();
            }
        }

        public string PredefinedWriteValueText
        {
            get { return _predefinedWriteValueText; }
            set { SetProperty(ref _predefinedWriteValueText, value, "PredefinedWriteValueText"); }
        }

        /// <summary>One selection per bit-field segment of the selected command, in segment order.</summary>
        public List<BitFieldSelection> CurrentBitFieldSelections
        {
            get { return _currentBitFieldSelections; }
            private set
            {
                _currentBitFieldSelections = value;
                OnPropertyChanged("CurrentBitFieldSelections");
            }
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// The value chosen on a card for one bit-field segment of a MaskBits write.
    /// </summary>
    public class BitFieldSelection
    {
        public BitFieldSelection(BitFieldSegment segment)
        {
            Name = segment.Name;
            Options = segment.Options ?? new ObservableCollection<BitOption>();
            SelectedFieldValue = Options.Count > 0 ? Options[0].FieldValue : 0;
        }

        public string Name { get; private set; }
        public ObservableCollection<BitOption> Options { get; private set; }
        public int SelectedFieldValue { get; set; }
    }
}
