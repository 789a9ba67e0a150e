/*
 * Describes one device type: its name and ID, the function codes and read/write timeouts it uses,
 * the registers it exposes and its poll and predefined commands. Scalar properties go through
 * SetProperty, which raises PropertyChanged only on a real change. The list and collection setters
 * replace null with a default and raise no notification. FindRegister looks up a register
 * definition by function code and address.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    [DataContract]
    public class DeviceProfile : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new profile gets a fresh GUID in "N" format, 32 hex digits without hyphens. This
        /// lets profiles be told apart even when their editable names are the same.
        /// </summary>
        private string _profileId = System.Guid.NewGuid().ToString("N");
        private string _profileName = "New Type";
        private bool _isEditable = true;
        private List<byte> _supportedFunctionCodes = new List<byte> { 0x03, 0x06 };
        private int _readTimeoutMs = 1000;
        private int _writeTimeoutMs = 1000;
        private ObservableCollection<RegisterDefinition> _registers = new ObservableCollection<RegisterDefinition>();
        private ObservableCollection<CommandDefinition> _pollCommands = new ObservableCollection<CommandDefinition>();
        private ObservableCollection<CommandDefinition> _predefinedCommands = new ObservableCollection<CommandDefinition>();

        [DataMember] public string ProfileId { get { return _profileId; } set { SetProperty(ref _profileId, value, "ProfileId"); } }
        [DataMember] public string ProfileName
        {
            get { return _profileName; }
            set { SetProperty(ref _profileName, value ?? "", "ProfileName"); }
        }
        [DataMember] public List<byte> SupportedFunctionCodes
        {
            get { return _supportedFunctionCodes; }
            // A null list is replaced by the 0x03/0x06 default; no change notification is raised
            // here.
            set { _supportedFunctionCodes = value ?? new List<byte> { 0x03, 0x06 }; }
        }
        [DataMember] public bool IsEditable { get { return _isEditable; } set { SetProperty(ref _isEditable, value, "IsEditable"); } }
        [DataMember] public int ReadTimeoutMs
        {
            get { return _readTimeoutMs; }
            set { SetProperty(ref _readTimeoutMs, ClampTimeout(value), "ReadTimeoutMs"); }
        }
        [DataMember] public int WriteTimeoutMs
        {
            get { return _writeTimeoutMs; }
            set { SetProperty(ref _writeTimeoutMs, ClampTimeout(value), "WriteTimeoutMs"); }
        }

        /// <summary>
        /// An out-of-range timeout falls back to 1000 ms rather than to the nearest bound: 50 and
        /// 70000 both become 1000, while 100 and 60000 are kept.
        /// </summary>
        private static int ClampTimeout(int value) { return (value < 100 || value > 60000) ? 1000 : value; }

        /// <summary>
        /// Null collections are swapped for empty ones, so callers can enumerate these three
        /// properties without null checks.
        /// </summary>
        [DataMember] public ObservableCollection<RegisterDefinition> Registers { get { return _registers; } set { _registers = value ?? new ObservableCollection<RegisterDefinition>(); } }
        [DataMember] public ObservableCollection<CommandDefinition> PollCommands { get { return _pollCommands; } set { _pollCommands = value ?? new ObservableCollection<CommandDefinition>(); } }
        [DataMember] public ObservableCollection<CommandDefinition> PredefinedCommands { get { return _predefinedCommands; } set { _predefinedCommands = value ?? new ObservableCollection<CommandDefinition>(); } }

        public RegisterDefinition FindRegister(byte functionCode, ushort address)
        {
            // Linear search that returns the first register whose function code and address both
            // match, or null when none does.
            foreach (RegisterDefinition r in _registers)
            {
                if (r.FunctionCode == functionCode && r.Address == address)
                    return r;
            }
            return null;
        }

        void SetProperty<T>(ref T field, T value, string propertyName)
        {
            // Returning early on equal values keeps assignments that change nothing from raising
            // PropertyChanged.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
