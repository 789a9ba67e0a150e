/*
 * Drives the main window of a Modbus RTU serial monitor: it holds serial settings, the table of
 * slave rows, device profiles with their slave bindings, the communication log and the history
 * store, and exposes them as bindable properties and commands. Profiles, bindings and slave rows
 * are loaded from a JSON file beside the executable and saved back to it; loading falls back to an
 * embedded default file and then to an empty profile list. Starting polling turns the valid rows
 * into per-slave command configs, an address-to-row map and a register lookup, and hands the
 * configs to the polling engine. Engine events build history entries on the thread that raises
 * them and post row updates and log lines to the UI dispatcher. Manual predefined commands read or
 * write one slave directly and feed the same row-update and history path, while collection and
 * property change handlers keep a slave-address index and the bindings in step with the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;
using InsulationResistanceOnlineMonitor.Communication;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound for LogLines; Log removes the oldest entries once the count passes it, so
        /// adding entry 801 drops the first one.
        /// </summary>
        private const int MaxLogLines = 800;

        /// <summary>
        /// One serial Modbus service shared by the polling engine and by manual commands;
        /// ClosePortAsync stops the engine before closing it.
        /// </summary>
        private readonly ModbusRtuService _service;
        private readonly PollingEngine _engine;
        /// <summary>
        /// Taken from Application.Current in the constructor, so the view model must be created
        /// after the WPF application exists; every log line and engine callback is posted through
        /// it.
        /// </summary>
        private readonly Dispatcher _uiDispatcher;
        /// <summary>
        /// Address-to-row map captured when polling starts; FindSlaveRow reads only this map, so
        /// engine results reach only rows that were part of that start.
        /// </summary>
        private Dictionary<byte, PollTarget> _activeSlaveMap;
        /// <summary>
        /// Register lookup built at polling start from the polled slaves plus every bound address;
        /// it is read on the engine's callback thread for history and on the UI thread for row
        /// results.
        /// </summary>
        private Dictionary<RegisterKey, RegisterDefinition> _activeLookup;
        /// <summary>
        /// Set while a rejected SlaveText is written back, so the change event caused by that
        /// write-back returns early instead of being validated again.
        /// </summary>
        private bool _suppressSlaveTextValidation;

        /// <summary>
        /// Receives entries from polling and from manual commands; disposed in Shutdown.
        /// </summary>
        public HistoryStore History { get; private set; }

        public ModbusRtuService Service { get { return _service; } }

        public ObservableCollection<string> AvailablePorts { get; private set; }

        /// <summary>
        /// Changed only through Log, which runs on the UI thread, and through ClearLogCommand.
        /// </summary>
        public ObservableCollection<LogEntry> LogLines { get; private set; }

        private bool _showCommLog;
        /// <summary>
        /// Read by OnFrameTransferred on the thread that raises the frame event; when false, TX and
        /// RX frames are dropped before they reach the dispatcher, while SYS and ERR lines always
        /// get through.
        /// </summary>
        public bool ShowCommLog
        {
            get { return _showCommLog; }
            set
            {
                if (_showCommLog == value) return;
                _showCommLog = value;
                OnPropertyChanged("ShowCommLog");
            }
        }

        /// <summary>
        /// Replaced as a whole by TryLoadProfilesFromFile; ReloadProfiles raises the change so
        /// views move to the new collection.
        /// </summary>
        public ObservableCollection<DeviceProfile> Profiles { get; private set; }

        private DeviceProfile _currentProfile;
        /// <summary>
        /// Compared by reference, so assigning the same instance again raises nothing; the two text
        /// properties derived from it are refreshed before CurrentProfileChanged fires.
        /// </summary>
        public DeviceProfile CurrentProfile
        {
            get { return _currentProfile; }
            set
            {
                if (ReferenceEquals(_currentProfile, value)) return;
                _currentProfile = value;
                OnPropertyChanged("CurrentProfile");
                OnPropertyChanged("RegisterCountText");
                OnPropertyChanged("CurrentProfileHint");
                var handler = CurrentProfileChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Address-to-profile assignments; an address with no entry resolves to the first profile
        /// in ResolveProfileForSlave. Replaced as a whole on load, like Profiles.
        /// </summary>
        public ObservableCollection<SlaveBinding> SlaveBindings { get; private set; }
        private string _bindingSlaveText = "1";
        /// <summary>
        /// Parsed with TryGetSlave when binding, so decimal, 0x and &amp;H forms are all accepted.
        /// </summary>
        public string BindingSlaveText
        {
            get { return _bindingSlaveText; }
            set
            {
                if (_bindingSlaveText == value) return;
                _bindingSlaveText = value;
                OnPropertyChanged("BindingSlaveText");
            }
        }

        /// <summary>
        /// Rebuilt on every read. Example: with profile "A" selected and bindings 1→A and 2→B the
        /// text is "Current Type: A | Slave Bindings: 1→A, 2→B"; callers raise its change after
        /// editing bindings.
        /// </summary>
        public string CurrentProfileHint
        {
            get
            {
                string profile = _currentProfile == null ? "No type selected" : _currentProfile.ProfileName;
                string bindings = (SlaveBindings == null || SlaveBindings.Count == 0)
                    ? "No explicit binding (fallback to first type)"
                    : string.Join(", ", SlaveBindings.Select(b => string.Format("{0}→{1}", b.SlaveAddress, b.ProfileName)));
                return string.Format("Current Type: {0} | Slave Bindings: {1}", profile, bindings);
            }
        }

        /// <summary>
        /// Shows the register count of the selected profile; refreshed by the CurrentProfile
        /// setter, not by edits to the register list.
        /// </summary>
        public string RegisterCountText
        {
            get
            {
                if (_currentProfile == null) return "No device type";
                return string.Format("Current Registers: {0}", _currentProfile.Registers.Count);
            }
        }

        /// <summary>
        /// Raised after the CurrentProfile setter has sent its property notifications.
        /// </summary>
        public event EventHandler CurrentProfileChanged;

        public ICommand RefreshPortsCommand { get; private set; }

        public ICommand TogglePortCommand { get; private set; }

        public ICommand StartPollingCommand { get; private set; }

        public ICommand StopPollingCommand { get; private set; }

        public ICommand AddPollTargetCommand { get; private set; }

        public ICommand RemovePollTargetCommand { get; private set; }

        public ICommand ClearAllPollTargetsCommand { get; private set; }

        /// <summary>
        /// Raised by AddPollTargetCommand with no arguments; with no subscriber the command does
        /// nothing.
        /// </summary>
        public event Action AddSlaveDialogRequested;

        public ICommand ClearLogCommand { get; private set; }
        public ICommand ExportHistoryCommand { get; private set; }
        public ICommand ClearHistoryCommand { get; private set; }

        public ICommand AddProfileCommand { get; private set; }
        public ICommand RemoveProfileCommand { get; private set; }
        public ICommand AddRegisterCommand { get; private set; }
        public ICommand RemoveRegisterCommand { get; private set; }
        public ICommand BindSlaveCommand { get; private set; }
        public ICommand ExecutePredefinedCommandCommand { get; private set; }

        public ICommand ToggleLogPanelCommand { get; private set; }

        private GridLength _logColumnWidth = new GridLength(420);
        /// <summary>
        /// Compared by value and by unit type, so 420 pixels and 420 star count as different;
        /// IsLogPanelOpen is raised too because it is derived from this width.
        /// </summary>
        public GridLength LogColumnWidth
        {
            get { return _logColumnWidth; }
            set
            {
                if (_logColumnWidth.Value != value.Value || _logColumnWidth.GridUnitType != value.GridUnitType)
                {
                    _logColumnWidth = value;
                    OnPropertyChanged("LogColumnWidth");
                    OnPropertyChanged("IsLogPanelOpen");
                }
            }
        }

        /// <summary>
        /// Open means a width value above zero, whatever the unit type.
        /// </summary>
        public bool IsLogPanelOpen { get { return LogColumnWidth.Value > 0; } }

        // 展开时记住的宽度
        private GridLength _lastOpenLogWidth = new GridLength(420);

        /// <summary>
        /// Defaults shown before the user edits anything: 9600 baud and 8 data bits; they are
        /// validated only when the port is opened.
        /// </summary>
        private string _baudRateText = "9600";
        private string _dataBitsText = "8";
        private string _portButtonText = "Open Port";
        private string _portStatusText = "Closed";
        private Brush _portIndicatorBrush = Brushes.Gray;
        private string _selectedPort;
        /// <summary>
        /// Combo-box indexes turned into serial settings by the IndexTo… helpers; index 0 means one
        /// stop bit, no parity and no handshake.
        /// </summary>
        private int _stopBitsIndex;
        private int _parityIndex;
        private int _flowControlIndex;
        private bool _isPortOpen;

        /// <summary>
        /// Order matters here: collections and the dispatcher come first because Log and
        /// LoadProfiles use them, the row handler is hooked before loading so restored rows are
        /// indexed, and the commands are created last.
        /// </summary>
        public MainViewModel()
        {
            AvailablePorts = new ObservableCollection<string>();
            LogLines = new ObservableCollection<LogEntry>();
            PollTargets = new ObservableCollection<PollTarget>();
            Profiles = new ObservableCollection<DeviceProfile>();
            SlaveBindings = new ObservableCollection<SlaveBinding>();
            // Captured before the first Log call, since Log routes through this dispatcher.
            _uiDispatcher = Application.Current.Dispatcher;
            _service = new ModbusRtuService();
            _engine = new PollingEngine(_service);
            History = new HistoryStore();

            // The engine and service handlers below post their UI work through the dispatcher
            // instead of touching rows directly.
            _service.FrameTransferred += OnFrameTransferred;
            _engine.PollCommandSucceeded += OnPollCommandSucceeded;
            _engine.PollCommandFailed += OnPollCommandFailed;
            _engine.SlaveOffline += OnSlaveOffline;
            _engine.SlaveOnline += OnSlaveOnline;
            _engine.PollingStopped += OnPollingStopped;

            // Keeps _slaveIndex and the row subscriptions in step with the collection: Add indexes
            // and watches new rows, Remove unwatches and unindexes them, and Reset (from Clear)
            // rebuilds the index from what remains. Other actions only refresh the counts.
            PollTargets.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (PollTarget t in e.NewItems)
                    {
                        SubscribeTargetChanges(t);
                        byte slave;
                        // A row whose text does not parse as 1–255 stays out of the index until
                        // its SlaveText is corrected.
                        if (TryParseSlaveAddress(t.SlaveText, out slave))
                            _slaveIndex[slave] = t;
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (PollTarget t in e.OldItems)
                    {
                        UnsubscribeTargetChanges(t);
                        byte slave;
                        if (TryParseSlaveAddress(t.SlaveText, out slave))
                            _slaveIndex.Remove(slave);
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    RebuildSlaveIndex();
                }
                // Runs after every collection change so the online/offline counts include added or
                // removed rows.
                UpdatePollStatText();
            };

            // Fills Profiles, SlaveBindings and PollTargets from the config file or its fallbacks;
            // the first profile, or null when there are none, becomes current.
            LoadProfiles();
            CurrentProfile = Profiles.FirstOrDefault();

            // The CanExecute delegates read IsBusy, IsPolling and IsPortOpen; their setters call
            // InvalidateRequerySuggested so buttons are re-evaluated when these flags change.
            RefreshPortsCommand = new RelayCommand(_ => RefreshPorts(), null);
            TogglePortCommand = new RelayCommand(_ => ExecuteTogglePort(), _ => !IsBusy);
            StartPollingCommand = new RelayCommand(_ => ExecuteStartPolling(), _ => CanStartPolling);
            StopPollingCommand = new RelayCommand(_ => ExecuteStopPolling(), _ => IsPolling);
            // Opening the add dialog is disabled while polling, as are removing and clearing rows.
            AddPollTargetCommand = new RelayCommand(_ =>
            {
                var handler = AddSlaveDialogRequested;
                if (handler != null) handler();
            }, _ => !_isPolling);
            // The command parameter must be a PollTarget both to run and to be enabled.
            RemovePollTargetCommand = new RelayCommand(p =>
            {
                var t = p as PollTarget;
                if (t != null) RemovePollTarget(t);
            }, p => !_isPolling && p is PollTarget);
            ClearAllPollTargetsCommand = new RelayCommand(_ => ClearAllPollTargets(), _ => !_isPolling);
            ClearLogCommand = new RelayCommand(_ => LogLines.Clear(), null);
            ToggleLogPanelCommand = new RelayCommand(_ => ToggleLogPanel(), null);
            ExportHistoryCommand = new RelayCommand(_ => ExecuteExportHistory(), null);
            ClearHistoryCommand = new RelayCommand(_ => ExecuteClearHistory(), null);
            AddProfileCommand = new RelayCommand(_ => ExecuteAddProfile(), null);
            // Only editable profiles can be removed; ExecuteRemoveProfile checks this again.
            RemoveProfileCommand = new RelayCommand(_ => ExecuteRemoveProfile(), _ => CurrentProfile != null && CurrentProfile.IsEditable);
            // Passing 0 lets ExecuteAddRegister choose the function code from the profile.
            AddRegisterCommand = new RelayCommand(_ => ExecuteAddRegister(0), _ => CurrentProfile != null);
            RemoveRegisterCommand = new RelayCommand(_ => ExecuteRemoveRegister(), _ => CurrentProfile != null);
            BindSlaveCommand = new RelayCommand(_ => ExecuteBindSlave(), _ => CurrentProfile != null);
            // A predefined command needs an open, idle port and a selected command on the row; an
            // address change is also blocked while polling, which ExecutePredefinedCommand checks
            // again.
            ExecutePredefinedCommandCommand = new RelayCommand(p => ExecutePredefinedCommand(p as PollTarget), p =>
            {
                if (!CanDoManualOps) return false;
                var t = p as PollTarget;
                if (t == null || t.SelectedPredefinedCommand == null) return false;
                return t.SelectedPredefinedCommand.SpecialType != SpecialCommandType.ModifySlaveAddress || !_isPolling;
            });

            // Fills the port list and logs the CRC self-test result once at start.
            RefreshPorts();
            Log("SYS", "Host started. CRC-16/MODBUS self-test: " + (Crc16Helper.SelfTest() ? "Passed" : "Failed!"));
        }

        /// <summary>
        /// These setters go through SetProperty, which raises nothing when the value is unchanged.
        /// </summary>
        public string SelectedPort { get { return _selectedPort; } set { SetProperty(ref _selectedPort, value, "SelectedPort"); } }
        public string BaudRateText { get { return _baudRateText; } set { SetProperty(ref _baudRateText, value, "BaudRateText"); } }
        public string DataBitsText { get { return _dataBitsText; } set { SetProperty(ref _dataBitsText, value, "DataBitsText"); } }
        public int StopBitsIndex { get { return _stopBitsIndex; } set { SetProperty(ref _stopBitsIndex, value, "StopBitsIndex"); } }
        public int ParityIndex { get { return _parityIndex; } set { SetProperty(ref _parityIndex, value, "ParityIndex"); } }
        public int FlowControlIndex { get { return _flowControlIndex; } set { SetProperty(ref _flowControlIndex, value, "FlowControlIndex"); } }

        /// <summary>
        /// Drives the port button text, status text and indicator colour from one flag, then asks
        /// WPF to re-query every command's CanExecute.
        /// </summary>
        public bool IsPortOpen
        {
            get { return _isPortOpen; }
            set
            {
                if (_isPortOpen == value) return;
                _isPortOpen = value;
                OnPropertyChanged("IsPortOpen");
                PortButtonText = value ? "Close Port" : "Open Port";
                PortStatusText = value ? "Opened" : "Closed";
                PortIndicatorBrush = value ? Brushes.Green : Brushes.Gray;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string PortButtonText { get { return _portButtonText; } set { SetProperty(ref _portButtonText, value, "PortButtonText"); } }
        public string PortStatusText { get { return _portStatusText; } set { SetProperty(ref _portStatusText, value, "PortStatusText"); } }
        public Brush PortIndicatorBrush { get { return _portIndicatorBrush; } set { SetProperty(ref _portIndicatorBrush, value, "PortIndicatorBrush"); } }

        /// <summary>
        /// Both helpers accept null; the Remove branch of the collection handler relies on this
        /// when it unwatches rows.
        /// </summary>
        private void SubscribeTargetChanges(PollTarget target)
        {
            if (target == null) return;
            target.PropertyChanged += PollTarget_PropertyChanged;
        }

        private void UnsubscribeTargetChanges(PollTarget target)
        {
            if (target == null) return;
            target.PropertyChanged -= PollTarget_PropertyChanged;
        }

        /// <summary>
        /// Validates address edits and profile changes on any watched row. A new valid address that
        /// another row already uses is rejected and the last accepted text is restored; otherwise
        /// the index entry moves to the new address, the profile is re-resolved and old results are
        /// cleared. A profile change records the binding and clears the row's results.
        /// </summary>
        private void PollTarget_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores the change event caused by the write-back below, which would otherwise
            // validate the restored text again.
            if (_suppressSlaveTextValidation) return;
            var target = sender as PollTarget;
            if (target == null) return;

            if (e.PropertyName == "SlaveText")
            {
                byte slave;
                // Text that does not parse is left as typed and is not checked for duplicates; the
                // index keeps the entry for the old address.
                if (TryParseSlaveAddress(target.SlaveText, out slave))
                {
                    // Example: with rows at 1 and 2, typing "2" into row 1 finds row 2 and
                    // restores row 1's last accepted text.
                    var dup = FindDuplicateSlave(target, slave);
                    if (dup != null)
                    {
                        Log("ERR", string.Format("Slave {0} is already used in another card; address cannot be duplicated, restored original address", slave));
                        _suppressSlaveTextValidation = true;
                        target.SlaveText = target.LastAcceptedSlaveText;
                        _suppressSlaveTextValidation = false;
                        return;
                    }
                    byte oldSlave;
                    // The old entry is found through the last accepted text, because by now
                    // SlaveText already holds the new value.
                    if (TryParseSlaveAddress(target.LastAcceptedSlaveText, out oldSlave))
                        _slaveIndex.Remove(oldSlave);
                    _slaveIndex[slave] = target;
                    // Resolving from the bindings means a row moved to a bound address takes that
                    // address's profile, and an unbound one takes the first profile; if the row
                    // reports this Profile change, the branch below also records a binding for the
                    // new address.
                    target.Profile = ResolveProfileForSlave(slave);
                    target.ClearResults();
                    // Records the text as accepted so that a later duplicate edit can restore it.
                    target.MarkSlaveTextAccepted();
                }
            }
            else if (e.PropertyName == "Profile")
            {
                byte slave;
                // The binding is written only when the address parses and a profile is set;
                // results are cleared either way.
                bool parsed = TryParseSlaveAddress(target.SlaveText, out slave);
                if (target.Profile != null && parsed)
                    UpdateBinding(slave, target.Profile);
                // Read before clearing so the log line appears only when there were results to
                // lose.
                bool hadResults = target.HasResults;
                target.ClearResults();
                if (hadResults && parsed)
                    Log("SYS", string.Format("Slave {0} binding type changed; cleared latest results for this slave", slave));
                OnPropertyChanged("CurrentProfileHint");
            }
        }

        /// <summary>
        /// Scans 1 upward and returns the first address no row uses. When 1–255 are all used, the
        /// byte counter wraps to 0 after 255; no row ever parses to 0, so the method then returns
        /// 0.
        /// </summary>
        public byte GetFirstUnusedSlaveAddress()
        {
            for (byte addr = 1; addr <= 255; addr++)
            {
                if (!IsSlaveAddressUsed(addr)) return addr;
            }
            return 0;
        }

        /// <summary>
        /// Adds count consecutive rows starting at startAddress, all bound to profile, or adds none
        /// at all: the range is checked first and then every address is checked for conflicts.
        /// Example: start 250 with count 6 ends at 255 and passes; count 7 would end at 256 and is
        /// rejected, as is start 0.
        /// </summary>
        public void AddPollTargets(byte startAddress, int count, DeviceProfile profile)
        {
            if (count <= 0 || profile == null) return;
            if (startAddress < 1 || startAddress + count - 1 > 255)
            {
                Log("ERR", "Start address and count exceed slave address range (1~255).");
                return;
            }

            // Collects every clash before reporting, so one log line lists all occupied addresses,
            // e.g. "3, 5".
            var conflicts = new List<byte>();
            for (int idx = 0; idx < count; idx++)
            {
                byte addr = (byte)(startAddress + idx);
                if (IsSlaveAddressUsed(addr))
                    conflicts.Add(addr);
            }
            if (conflicts.Count > 0)
            {
                Log("ERR", string.Format("Slave address {0} is occupied; cannot add consecutively. Change start address or delete the occupying slave first.", string.Join(", ", conflicts)));
                return;
            }

            for (int idx = 0; idx < count; idx++)
            {
                byte addr = (byte)(startAddress + idx);
                var target = new PollTarget();
                // The address is set before Add so the collection handler indexes the row under
                // it.
                target.SlaveText = addr.ToString(CultureInfo.InvariantCulture);
                PollTargets.Add(target);
                // The profile is set after Add, so the row is already watched and the Profile
                // branch of the handler sees this change.
                target.Profile = profile;
                // Makes sure the binding exists even if the handler did not write it; when a
                // binding with the same ProfileId already exists, UpdateBinding returns without
                // change.
                UpdateBinding(addr, profile);
            }
            Log("SYS", string.Format("Added {0} slaves (address {1}~{2}), bound type: {3}.",
                count, startAddress, (byte)(startAddress + count - 1), profile.ProfileName));
        }

        /// <summary>
        /// Removes every binding for the row's address, then the row itself; the collection handler
        /// drops the row from the index. A row with an unparsable address is removed without
        /// touching bindings.
        /// </summary>
        private void RemovePollTarget(PollTarget t)
        {
            if (t == null) return;
            byte slave;
            if (TryParseSlaveAddress(t.SlaveText, out slave))
            {
                // Walks backwards so RemoveAt does not shift bindings that have not been checked
                // yet.
                for (int i = SlaveBindings.Count - 1; i >= 0; i--)
                {
                    if (SlaveBindings[i].SlaveAddress == slave)
                        SlaveBindings.RemoveAt(i);
                }
            }
            PollTargets.Remove(t);
            Log("SYS", string.Format("Deleted slave (address {0}) and its device type binding.", t.SlaveText));
        }

        /// <summary>
        /// Asks for confirmation, then clears rows and bindings; Clear raises Reset, which rebuilds
        /// the index from the now empty row list.
        /// </summary>
        private void ClearAllPollTargets()
        {
            if (PollTargets.Count == 0) return;
            var confirm = MessageBox.Show(
                string.Format("Are you sure you want to clear all {0} slaves and their device type bindings? This cannot be undone.", PollTargets.Count),
                "Clear Slaves", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            // The count is taken before Clear so the log reports how many rows were removed.
            int count = PollTargets.Count;
            PollTargets.Clear();
            SlaveBindings.Clear();
            Log("SYS", string.Format("Cleared all {0} slaves and their device type bindings.", count));
        }

        /// <summary>
        /// Linear scan comparing parsed values, so "0x0A" and "10" count as the same address.
        /// </summary>
        private bool IsSlaveAddressUsed(byte slave)
        {
            foreach (var t in PollTargets)
            {
                byte s;
                if (TryParseSlaveAddress(t.SlaveText, out s) && s == slave)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same comparison as IsSlaveAddressUsed but skips the given row by reference, so a row
        /// never clashes with itself.
        /// </summary>
        private PollTarget FindDuplicateSlave(PollTarget exceptThis, byte slave)
        {
            foreach (var t in PollTargets)
            {
                if (ReferenceEquals(t, exceptThis)) continue;
                byte s;
                if (TryParseSlaveAddress(t.SlaveText, out s) && s == slave)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Creates or updates the first binding for the address; nothing happens for a null profile
        /// or when that binding already names the same ProfileId. Both the id and the object
        /// reference are stored.
        /// </summary>
        private void UpdateBinding(byte slave, DeviceProfile profile)
        {
            if (profile == null) return;
            var existing = SlaveBindings.FirstOrDefault(b => b.SlaveAddress == slave);
            if (existing != null && existing.ProfileId == profile.ProfileId)
                return;
            if (existing == null)
            {
                existing = new SlaveBinding();
                existing.SlaveAddress = slave;
                SlaveBindings.Add(existing);
            }
            existing.ProfileId = profile.ProfileId;
            existing.Profile = profile;
        }

        /// <summary>
        /// Re-resolves every row's profile from the current bindings and refreshes its derived
        /// columns; a row with an unparsable address keeps its profile and only gets the refresh.
        /// </summary>
        private void RefreshPollTargetProfiles()
        {
            foreach (var target in PollTargets)
            {
                byte slave;
                if (!TryParseSlaveAddress(target.SlaveText, out slave))
                {
                    target.RefreshDerivedColumns();
                    continue;
                }
                target.Profile = ResolveProfileForSlave(slave);
                target.RefreshDerivedColumns();
            }
        }

        /// <summary>
        /// Accepts decimal or 0x-prefixed hex after trimming, within 1–255. Examples: " 0x1F "
        /// gives 31; "256", "0" and "-5" all fail the range check; "abc" fails parsing. The result
        /// is 0 whenever false is returned.
        /// </summary>
        private static bool TryParseSlaveAddress(string text, out byte result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string cleaned = text.Trim();
            int value;
            if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                cleaned.StartsWith("0X", StringComparison.Ordinal))
            {
                if (!int.TryParse(cleaned.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                    return false;
            }
            else
            {
                if (!int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    return false;
            }
            if (value < 1 || value > 255) return false;
            result = (byte)value;
            return true;
        }

        public ObservableCollection<PollTarget> PollTargets { get; private set; }
        /// <summary>
        /// Every row by parsed address, polling or not, kept current by the collection handler and
        /// the SlaveText handler; WriteRowResults uses it to place manual command results.
        /// </summary>
        private readonly Dictionary<byte, PollTarget> _slaveIndex = new Dictionary<byte, PollTarget>();

        /// <summary>
        /// Used on Reset, where the collection event carries no list of removed rows.
        /// </summary>
        private void RebuildSlaveIndex()
        {
            _slaveIndex.Clear();
            foreach (var t in PollTargets)
            {
                byte slave;
                if (TryParseSlaveAddress(t.SlaveText, out slave))
                    _slaveIndex[slave] = t;
            }
        }

        /// <summary>
        /// Validated only when polling starts: the seconds times 1000 must lie within the engine's
        /// minimum and maximum cycle period.
        /// </summary>
        private string _pollCycleSecondsText = "10";
        public string PollCycleSecondsText { get { return _pollCycleSecondsText; } set { SetProperty(ref _pollCycleSecondsText, value, "PollCycleSecondsText"); } }

        private bool _isPolling;
        /// <summary>
        /// Like IsPortOpen, it drives the status text and brush and forces CanExecute to be
        /// re-queried.
        /// </summary>
        public bool IsPolling
        {
            get { return _isPolling; }
            set
            {
                if (_isPolling == value) return;
                _isPolling = value;
                OnPropertyChanged("IsPolling");
                PollStatusText = value ? "Running" : "Stopped";
                PollStatusBrush = value ? Brushes.Green : Brushes.Gray;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _pollStatusText = "Stopped";
        public string PollStatusText { get { return _pollStatusText; } set { SetProperty(ref _pollStatusText, value, "PollStatusText"); } }

        private Brush _pollStatusBrush = Brushes.Gray;
        public Brush PollStatusBrush { get { return _pollStatusBrush; } set { SetProperty(ref _pollStatusBrush, value, "PollStatusBrush"); } }

        private string _pollStatText = "Online 0 | Offline 0";
        public string PollStatText { get { return _pollStatText; } set { SetProperty(ref _pollStatText, value, "PollStatText"); } }

        private int _onlineCount;
        /// <summary>
        /// These two use the caller name supplied by SetProperty, so the property name is not
        /// written out.
        /// </summary>
        public int OnlineCount { get { return _onlineCount; } set { SetProperty(ref _onlineCount, value); } }

        private int _offlineCount;
        public int OfflineCount { get { return _offlineCount; } set { SetProperty(ref _offlineCount, value); } }

        /// <summary>
        /// Counts every row not marked online as offline, including rows that are not polled.
        /// Example: three rows with one online gives "Online 1 | Offline 2".
        /// </summary>
        private void UpdatePollStatText()
        {
            int online = 0, offline = 0;
            foreach (var target in PollTargets)
            {
                if (target.IsOnline) online++;
                else offline++;
            }
            OnlineCount = online;
            OfflineCount = offline;
            PollStatText = string.Format("Online {0} | Offline {1}", online, offline);
        }

        private bool _isBusy;
        /// <summary>
        /// Set around each awaited serial operation; the toggle, start and manual-command
        /// CanExecute checks read it, so those buttons are disabled while it is true.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged("IsBusy");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Manual commands need only an open idle port; starting polling also needs polling to be
        /// off.
        /// </summary>
        private bool CanDoManualOps { get { return _isPortOpen && !_isBusy; } }
        private bool CanStartPolling { get { return _isPortOpen && !_isPolling && !_isBusy; } }

        /// <summary>
        /// Kept beside the executable, not in a per-user folder.
        /// </summary>
        private static string ProfileFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-types.json"); }
        }

        private const string DefaultConfigResourceName = "InsulationResistanceOnlineMonitor.device-types.default.json";

        /// <summary>
        /// Copies the embedded default config into a byte array; throws when the resource is
        /// missing, and both callers catch that.
        /// </summary>
        private static byte[] ReadDefaultConfigResource()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(DefaultConfigResourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Built-in default config resource not found: " + DefaultConfigResourceName);
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Runs on every load but writes only when the file is absent; a failure is logged and
        /// loading goes on.
        /// </summary>
        private void EnsureDefaultConfigCopied()
        {
            if (File.Exists(ProfileFilePath)) return;
            try
            {
                byte[] bytes = ReadDefaultConfigResource();
                File.WriteAllBytes(ProfileFilePath, bytes);
                Log("SYS", "First run; generated from built-in default config: " + ProfileFilePath);
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to copy built-in default config: " + ex.Message);
            }
        }

        /// <summary>
        /// With backupCorrupt set, the existing file is renamed with a timestamp and ".bak" suffix
        /// before the default is written, so the broken content is kept. A failure is logged, not
        /// thrown.
        /// </summary>
        private void RestoreDefaultConfigFromResource(bool backupCorrupt)
        {
            try
            {
                if (backupCorrupt && File.Exists(ProfileFilePath))
                {
                    string backup = ProfileFilePath + ".corrupt." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
                    File.Move(ProfileFilePath, backup);
                    Log("SYS", "Corrupt config backed up: " + backup);
                }
                byte[] bytes = ReadDefaultConfigResource();
                File.WriteAllBytes(ProfileFilePath, bytes);
                Log("SYS", "Config restored from built-in default: " + ProfileFilePath);
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to restore config from built-in default: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false when the file is missing or holds no profiles; read or parse errors
        /// propagate to LoadProfiles. On success it swaps in the loaded profiles and bindings, then
        /// normalizes, links the bindings, restores the rows and re-resolves every row's profile.
        /// </summary>
        private bool TryLoadProfilesFromFile()
        {
            if (!File.Exists(ProfileFilePath)) return false;
            var json = File.ReadAllText(ProfileFilePath, System.Text.Encoding.UTF8);
            var store = DeserializeJson<DeviceTypeStore>(json);
            if (store == null || store.Profiles == null || store.Profiles.Count == 0)
                return false;
            Profiles = store.Profiles;
            SlaveBindings = store.Bindings ?? new ObservableCollection<SlaveBinding>();
            // Runs first so every profile has an id and non-null lists before bindings are matched
            // and rows resolved.
            NormalizeProfiles();
            EnsureDefaultBindings();
            // Rows are restored after the bindings so RefreshPollTargetProfiles can resolve each
            // one to its bound profile.
            RestorePollTargets(store.Slaves);
            RefreshPollTargetProfiles();
            // The second number logged is the binding count.
            Log("SYS", string.Format("Loaded {0} device types / {1} slaves", Profiles.Count, SlaveBindings.Count));
            return true;
        }

        /// <summary>
        /// Tries the file, and on an exception backs it up, restores the embedded default and tries
        /// once more. If nothing yields profiles, it ends with an empty profile list and writes
        /// that state back to the file.
        /// </summary>
        private void LoadProfiles()
        {
            EnsureDefaultConfigCopied();
            try
            {
                if (TryLoadProfilesFromFile())
                    return;
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to load device type config: " + ex.Message
                    + ", attempting restore from built-in default");
                RestoreDefaultConfigFromResource(true);
                try
                {
                    if (TryLoadProfilesFromFile())
                        return;
                }
                catch (Exception ex2)
                {
                    Log("ERR", "Still failed to load after default config restore: " + ex2.Message);
                }
            }
            // BuildDefaultProfilesInternal empties Profiles, so this path always ends with no
            // profiles and fresh empty bindings.
            BuildDefaultProfilesInternal();
            SlaveBindings = new ObservableCollection<SlaveBinding>();
            EnsureDefaultBindings();
            RefreshPollTargetProfiles();
            SaveProfiles();
            Log("SYS", "Created default device type config file: " + ProfileFilePath);
        }

        /// <summary>
        /// Replaces the rows only when the file lists at least one slave; otherwise the current
        /// rows are kept. Addresses outside 1–255 are skipped, and an interval of 0 or less becomes
        /// empty text, which ExecuteStartPolling reads as no wait.
        /// </summary>
        private void RestorePollTargets(IList<SlavePollSetting> settings)
        {
            if (settings == null || settings.Count == 0) return;
            PollTargets.Clear();
            foreach (var s in settings)
            {
                if (s.SlaveAddress < 1 || s.SlaveAddress > 255) continue;
                var target = new PollTarget();
                target.SlaveText = s.SlaveAddress.ToString(CultureInfo.InvariantCulture);
                target.IntervalText = s.IntervalMs > 0 ? s.IntervalMs.ToString(CultureInfo.InvariantCulture) : "";
                // Each Add goes through the collection handler, so restored rows are indexed and
                // watched.
                PollTargets.Add(target);
            }
        }

        /// <summary>
        /// Uses the DataContract JSON serializer; the "as" cast turns an object of another type
        /// into null, which TryLoadProfilesFromFile treats as no profiles.
        /// </summary>
        private static T DeserializeJson<T>(string json) where T : class
        {
            using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                return ser.ReadObject(ms) as T;
            }
        }

        /// <summary>
        /// Fills in whatever an older or hand-edited file may omit. Function codes 3 and 6 are
        /// always supported; a profile without an id gets a new GUID; timeouts outside 100–60000
        /// are reset to 1000.
        /// </summary>
        private void NormalizeProfiles()
        {
            foreach (var p in Profiles)
            {
                if (string.IsNullOrEmpty(p.ProfileId))
                    p.ProfileId = Guid.NewGuid().ToString("N");
                if (p.SupportedFunctionCodes == null)
                    p.SupportedFunctionCodes = new List<byte>();
                // Example: a list of [4] becomes [3, 4, 6], with 3 put first and 6 appended.
                if (!p.SupportedFunctionCodes.Contains(3)) p.SupportedFunctionCodes.Insert(0, 3);
                if (!p.SupportedFunctionCodes.Contains(6)) p.SupportedFunctionCodes.Add(6);
                if (p.Registers == null)
                    p.Registers = new ObservableCollection<RegisterDefinition>();
                // Example: 50 or 70000 becomes 1000, while 100 and 60000 are kept.
                if (p.ReadTimeoutMs < 100 || p.ReadTimeoutMs > 60000) p.ReadTimeoutMs = 1000;
                if (p.WriteTimeoutMs < 100 || p.WriteTimeoutMs > 60000) p.WriteTimeoutMs = 1000;
                foreach (var r in p.Registers)
                {
                    if (r.ValueMappings == null)
                        r.ValueMappings = new ObservableCollection<ValueMapping>();
                    if (r.BitFields == null)
                        r.BitFields = new ObservableCollection<BitFieldDefinition>();
                }
                if (p.PollCommands == null)
                    p.PollCommands = new ObservableCollection<CommandDefinition>();
                if (p.PredefinedCommands == null)
                    p.PredefinedCommands = new ObservableCollection<CommandDefinition>();
                NormalizeCommands(p.PollCommands, pollOnly: true);
                NormalizeCommands(p.PredefinedCommands, pollOnly: false);
            }
        }

        /// <summary>
        /// Poll lists may hold only plain reads (function 3 or 4); predefined lists may also hold
        /// single-register writes (function 6). Read counts outside 1–125 are reset to 1.
        /// </summary>
        private static void NormalizeCommands(ObservableCollection<CommandDefinition> commands, bool pollOnly)
        {
            if (commands == null) return;
            if (pollOnly)
            {
                // Drops commands from the end, so the first MaxCommandsPerSlave are kept.
                while (commands.Count > PollingEngine.MaxCommandsPerSlave)
                    commands.RemoveAt(commands.Count - 1);
            }
            foreach (var c in commands)
            {
                if (c == null) continue;
                // A poll list cannot carry a special command, so any special type there becomes
                // None.
                if (pollOnly && c.SpecialType != SpecialCommandType.None)
                    c.SpecialType = SpecialCommandType.None;

                // An address change is always a single-register write of a user-entered value in
                // 1–255, which keeps the byte cast in ExecutePredefinedCommand lossless.
                if (c.SpecialType == SpecialCommandType.ModifySlaveAddress)
                {
                    if (c.FunctionCode != 6) c.FunctionCode = 6;
                    if (c.WriteMode != WriteDataMode.UserInput) c.WriteMode = WriteDataMode.UserInput;
                    if (c.UserInputMin != 1) c.UserInputMin = 1;
                    if (c.UserInputMax != 255) c.UserInputMax = 255;
                }
                // Example: a poll command with function 6 becomes 3, as does a predefined command
                // with function 16.
                if (!(c.FunctionCode == 3 || c.FunctionCode == 4 || (!pollOnly && c.FunctionCode == 6)))
                    c.FunctionCode = 3;
                // A write always covers exactly one register.
                if (c.FunctionCode == 6)
                {
                    c.RegisterCount = 1;
                    NormalizeWriteData(c);
                }
                else if (c.RegisterCount < 1 || c.RegisterCount > 125)
                {
                    c.RegisterCount = 1;
                }
            }
        }

        /// <summary>
        /// Unknown write modes become MaskBits. Each segment is clamped to a 16-bit word: StartBit
        /// 12 with BitCount 8 becomes BitCount 4, and StartBit 20 becomes 15 with a BitCount of 1.
        /// A 0–0 user range becomes 0–65535, and a minimum above the maximum is lowered to it.
        /// </summary>
        private static void NormalizeWriteData(CommandDefinition cmd)
        {
            if (cmd.WriteMode != WriteDataMode.UserInput && cmd.WriteMode != WriteDataMode.FixedValue)
                cmd.WriteMode = WriteDataMode.MaskBits;
            if (cmd.BitFieldSegments == null)
                cmd.BitFieldSegments = new ObservableCollection<BitFieldSegment>();
            foreach (var seg in cmd.BitFieldSegments)
            {
                if (seg.Options == null)
                    seg.Options = new ObservableCollection<BitOption>();
                if (seg.StartBit < 0) seg.StartBit = 0;
                if (seg.StartBit > 15) seg.StartBit = 15;
                if (seg.BitCount < 1) seg.BitCount = 1;
                if (seg.StartBit + seg.BitCount > 16) seg.BitCount = 16 - seg.StartBit;
            }
            if (cmd.UserInputMax == 0 && cmd.UserInputMin == 0) cmd.UserInputMax = 65535;
            if (cmd.UserInputMin > cmd.UserInputMax) cmd.UserInputMin = cmd.UserInputMax;
        }

        /// <summary>
        /// Public hook that re-resolves every row's profile and refreshes its derived columns after
        /// a profile has been edited.
        /// </summary>
        public void NotifyProfileStructureChanged()
        {
            RefreshPollTargetProfiles();
        }

        /// <summary>
        /// Links each binding to its profile object by ProfileId; a binding whose id matches
        /// nothing is moved to the first profile and its id rewritten. With no profiles, Profile
        /// becomes null and the stored id is left as it was.
        /// </summary>
        private void EnsureDefaultBindings()
        {
            if (SlaveBindings == null) SlaveBindings = new ObservableCollection<SlaveBinding>();
            foreach (var binding in SlaveBindings)
            {
                var p = Profiles.FirstOrDefault(x => x.ProfileId == binding.ProfileId);
                if (p == null && Profiles.Count > 0) p = Profiles[0];
                binding.Profile = p;
                if (p != null) binding.ProfileId = p.ProfileId;
            }
        }

        /// <summary>
        /// Lookup order: the bound ProfileId, then the binding's stored object if it is still in
        /// Profiles, then the first profile. Returns null only when Profiles is empty.
        /// </summary>
        public DeviceProfile ResolveProfileForSlave(byte slaveAddress)
        {
            var binding = SlaveBindings == null ? null : SlaveBindings.FirstOrDefault(b => b.SlaveAddress == slaveAddress);
            if (binding != null)
            {
                var p = Profiles.FirstOrDefault(x => x.ProfileId == binding.ProfileId);
                if (p != null) return p;
                if (binding.Profile != null && Profiles.Contains(binding.Profile))
                    return binding.Profile;
            }
            return Profiles.FirstOrDefault();
        }

        /// <summary>
        /// Both timeout helpers use 1000 when no profile resolves, matching the default set by
        /// NormalizeProfiles.
        /// </summary>
        private int GetReadTimeoutForSlave(byte slaveAddress)
        {
            var p = ResolveProfileForSlave(slaveAddress);
            if (p != null) return p.ReadTimeoutMs;
            return 1000;
        }

        private int GetWriteTimeoutForSlave(byte slaveAddress)
        {
            var p = ResolveProfileForSlave(slaveAddress);
            if (p != null) return p.WriteTimeoutMs;
            return 1000;
        }

        /// <summary>
        /// Maps (slave, function code, address) to a register definition for the given slaves plus
        /// every bound address. Registers not marked poll-readable are skipped, as are registers
        /// whose function code the profile does not list; a null code list filters nothing.
        /// </summary>
        private Dictionary<RegisterKey, RegisterDefinition> BuildRegisterLookup(IEnumerable<byte> slaveAddresses)
        {
            var lookup = new Dictionary<RegisterKey, RegisterDefinition>();
            var slaves = new List<byte>(slaveAddresses ?? Enumerable.Empty<byte>());
            if (SlaveBindings != null)
            {
                foreach (var b in SlaveBindings)
                    if (!slaves.Contains(b.SlaveAddress)) slaves.Add(b.SlaveAddress);
            }
            foreach (var slave in slaves.Distinct())
            {
                var p = ResolveProfileForSlave(slave);
                if (p == null) continue;
                foreach (var r in p.Registers)
                {
                    if (!r.IsPollReadable) continue;
                    if (p.SupportedFunctionCodes != null && !p.SupportedFunctionCodes.Contains(r.FunctionCode)) continue;
                    // When two registers of one profile share a key, the later one replaces the
                    // earlier.
                    lookup[new RegisterKey(slave, r.FunctionCode, r.Address)] = r;
                }
            }
            return lookup;
        }

        /// <summary>
        /// Binds the typed address to the selected profile and moves every row at that address to
        /// it at once. Blocked while polling; TryGetSlave logs its own error for bad input.
        /// </summary>
        private void ExecuteBindSlave()
        {
            if (IsPolling) { Log("ERR", "Cannot change slave binding during polling; stop polling first"); return; }
            byte slave;
            if (!TryGetSlave(BindingSlaveText, out slave)) return;
            if (CurrentProfile == null) { Log("ERR", "Please select a device type to bind first"); return; }
            var binding = SlaveBindings.FirstOrDefault(b => b.SlaveAddress == slave);
            if (binding == null)
            {
                binding = new SlaveBinding();
                binding.SlaveAddress = slave;
                SlaveBindings.Add(binding);
            }
            // Both the id and the object are stored, the same shape UpdateBinding writes.
            binding.ProfileId = CurrentProfile.ProfileId;
            binding.Profile = CurrentProfile;

            // 立即同步所有已有同地址的轮询表行，避免显示旧类型
            foreach (var target in PollTargets)
            {
                byte s;
                // When a row reports this Profile change, its handler clears its results and calls
                // UpdateBinding, which finds the binding already matching.
                if (TryGetSlave(target.SlaveText, out s) && s == slave)
                    target.Profile = CurrentProfile;
            }

            OnPropertyChanged("CurrentProfileHint");
            Log("SYS", string.Format("Bound: Slave {0} → Device Type \"{1}\"", slave, CurrentProfile.ProfileName));
        }

        /// <summary>
        /// Writes profiles, bindings and rows to the config file as indented JSON; any failure is
        /// logged and not rethrown.
        /// </summary>
        public void SaveProfiles()
        {
            try
            {
                var dir = Path.GetDirectoryName(ProfileFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                if (SlaveBindings != null)
                {
                    // Copies each bound profile's current id into the binding, so the saved id
                    // always matches the linked object.
                    foreach (var binding in SlaveBindings)
                    {
                        if (binding.Profile != null)
                            binding.ProfileId = binding.Profile.ProfileId;
                    }
                }
                var store = new DeviceTypeStore
                {
                    Profiles = Profiles,
                    Bindings = SlaveBindings ?? new ObservableCollection<SlaveBinding>(),
                    Slaves = BuildSlaveSettings()
                };
                var ds = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DeviceTypeStore));
                using (var ms = new MemoryStream())
                {
                    ds.WriteObject(ms, store);
                    var bytes = ms.ToArray();
                    // The serializer emits compact JSON; FormatJson re-indents it before it is
                    // written as UTF-8.
                    var json = FormatJson(System.Text.Encoding.UTF8.GetString(bytes));
                    File.WriteAllText(ProfileFilePath, json, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to save device type config: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the first row for each address and skips rows whose address does not parse. A
        /// blank or non-numeric interval is saved as 0, which RestorePollTargets turns back into
        /// empty text.
        /// </summary>
        private ObservableCollection<SlavePollSetting> BuildSlaveSettings()
        {
            var list = new ObservableCollection<SlavePollSetting>();
            var seen = new HashSet<byte>();
            foreach (var target in PollTargets)
            {
                byte slave;
                if (!TryParseSlaveAddress(target.SlaveText, out slave)) continue;
                if (!seen.Add(slave)) continue;
                int ms = 0;
                if (!string.IsNullOrWhiteSpace(target.IntervalText))
                {
                    int parsedInterval;
                    if (int.TryParse(target.IntervalText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInterval))
                        ms = parsedInterval;
                }
                list.Add(new SlavePollSetting { SlaveAddress = slave, IntervalMs = ms });
            }
            return list;
        }

        /// <summary>
        /// Re-indents compact JSON by two spaces per level and drops whitespace outside strings;
        /// text inside strings is copied unchanged. Example: {"a":[1,2]} becomes "{", then "  "a":
        /// [", "    1,", "    2", "  ]", "}" on separate lines. An empty {} comes out with a blank
        /// indented line between the braces.
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;
            var sb = new System.Text.StringBuilder();
            int indent = 0;
            bool inString = false;
            // Set after a backslash inside a string that is not itself escaped, so "\\" ends
            // with escaped false and the quote after it closes the string.
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"' && !escaped)
                {
                    inString = !inString;
                    sb.Append(c);
                    continue;
                }
                if (inString)
                {
                    escaped = !escaped && c == '\\';
                    sb.Append(c);
                    continue;
                }
                // Only reached outside strings, so braces, commas and colons inside values are
                // never reformatted.
                switch (c)
                {
                    case '{':
                    case '[':
                        sb.Append(c);
                        sb.Append('\n');
                        indent++;
                        sb.Append(' ', indent * 2);
                        break;
                    case '}':
                    case ']':
                        sb.Append('\n');
                        indent--;
                        sb.Append(' ', indent * 2);
                        sb.Append(c);
                        break;
                    case ',':
                        sb.Append(c);
                        sb.Append('\n');
                        sb.Append(' ', indent * 2);
                        break;
                    case ':':
                        // Each key/value colon gets one trailing space.
                        sb.Append(": ");
                        break;
                    case ' ':
                    case '\t':
                    case '\n':
                    case '\r':
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Asks for a target file whose suggested name comes from the current time in the
        /// yyyyMMdd_HHmmss pattern; cancelling returns without writing. Export errors are logged.
        /// </summary>
        private void ExecuteExportHistory()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = string.Format("history_{0:yyyyMMdd_HHmmss}.csv", DateTime.Now),
                Title = "Export History"
            };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                History.ExportCsv(dialog.FileName);
                // 取消息队列中行数，不读文件（会阻塞 UI）
                int lines = History.CacheCount;
                Log("SYS", string.Format("History exported: {0} ({1} cached)", dialog.FileName, lines));
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to export history: " + ex.Message);
            }
        }

        /// <summary>
        /// Closing sets the width to zero and remembers the last nonzero width; opening restores
        /// it, so a width the user dragged survives closing and reopening the panel.
        /// </summary>
        private void ToggleLogPanel()
        {
            if (IsLogPanelOpen)
            {
                // 收起前先记住当前宽度；若已经是 0 则不覆盖以保留此前的状态
                if (LogColumnWidth.Value > 0)
                    _lastOpenLogWidth = LogColumnWidth;
                LogColumnWidth = new GridLength(0);
            }
            else
            {
                LogColumnWidth = _lastOpenLogWidth; // 恢复到最近一次的宽度
            }
        }

        /// <summary>
        /// Asks first; only Yes clears the store.
        /// </summary>
        private void ExecuteClearHistory()
        {
            var result = MessageBox.Show("Are you sure you want to clear all history? This cannot be undone.",
                "Clear History", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            History.Clear();
            Log("SYS", "History cleared");
        }

        /// <summary>
        /// Names the profile from the list size, so with two profiles it is "New Type 3"; after
        /// deletions a name can repeat. The new profile supports functions 3 and 6 and becomes the
        /// current one.
        /// </summary>
        private void ExecuteAddProfile()
        {
            var p = new DeviceProfile();
            p.ProfileName = "New Type " + (Profiles.Count + 1);
            p.SupportedFunctionCodes = new List<byte> { 3, 6 };
            Profiles.Add(p);
            CurrentProfile = p;
        }

        /// <summary>
        /// Removes the current editable profile and every binding that names its id, stopping
        /// polling first. Rows are then re-resolved, so rows on the removed profile move to their
        /// new resolution (the first profile, or none).
        /// </summary>
        private void ExecuteRemoveProfile()
        {
            if (CurrentProfile == null) return;
            if (!CurrentProfile.IsEditable)
            {
                Log("SYS", string.Format("Type \"{0}\" is a system built-in type and cannot be deleted", CurrentProfile.ProfileName));
                return;
            }
            if (IsPolling)
            {
                // Stops synchronously on the UI thread, with the same 3000 value
                // StopPollingInternalAsync passes to Stop.
                _engine.Stop(3000);
                IsPolling = false;
            }
            var removed = CurrentProfile;
            Profiles.Remove(removed);
            // 同步清理引用该 Profile 的绑定，避免 SaveProfiles 写入孤立 ProfileId
            for (int i = SlaveBindings.Count - 1; i >= 0; i--)
            {
                if (SlaveBindings[i].ProfileId == removed.ProfileId)
                    SlaveBindings.RemoveAt(i);
            }
            // BuildDefaultProfilesInternal only clears and logs, so removing the last profile
            // leaves none; both branches then re-link the remaining bindings.
            if (Profiles.Count == 0)
            {
                BuildDefaultProfilesInternal();
                EnsureDefaultBindings();
            }
            else
            {
                EnsureDefaultBindings();
            }
            CurrentProfile = Profiles.FirstOrDefault();
            RefreshPollTargetProfiles();       // 被删类型的轮询目标需重新解析
            OnPropertyChanged("CurrentProfileHint");
        }

        /// <summary>
        /// Any function code other than 3 or 4 is replaced by the first 3 or 4 the profile
        /// supports, or by 3. The new register is placed just after the highest end of the existing
        /// registers with that code. Example: function-3 registers at 0 (length 2) and 5 (length 1)
        /// give address max(2, 6) = 6.
        /// </summary>
        public void ExecuteAddRegister(byte functionCode)
        {
            if (CurrentProfile == null) return;
            if (functionCode != 3 && functionCode != 4)
            {
                functionCode = CurrentProfile.SupportedFunctionCodes != null
                    ? CurrentProfile.SupportedFunctionCodes.FirstOrDefault(c => c == 3 || c == 4)
                    : (byte)0;
                if (functionCode == 0) functionCode = 3;
            }
            var r = new RegisterDefinition();
            r.FunctionCode = functionCode;
            var siblings = CurrentProfile.Registers.Where(x => x.FunctionCode == functionCode).ToList();
            if (siblings.Count > 0)
                r.Address = (ushort)(siblings.Max(x => x.Address + x.Length));
            CurrentProfile.Registers.Add(r);
        }

        /// <summary>
        /// Always removes the last register in the list, not a selected one.
        /// </summary>
        private void ExecuteRemoveRegister()
        {
            if (CurrentProfile == null || CurrentProfile.Registers.Count == 0) return;
            var last = CurrentProfile.Registers[CurrentProfile.Registers.Count - 1];
            CurrentProfile.Registers.Remove(last);
        }

        /// <summary>
        /// Stops polling, reloads everything from disk, then points the views at the new
        /// collections and the first profile.
        /// </summary>
        public void ReloadProfiles()
        {
            if (IsPolling)
            {
                _engine.Stop(3000);
                IsPolling = false;
            }
            LoadProfiles();
            // LoadProfiles replaces both collections, so the views are pointed at the new ones.
            OnPropertyChanged("Profiles");
            OnPropertyChanged("SlaveBindings");
            CurrentProfile = Profiles.FirstOrDefault();
            OnPropertyChanged("CurrentProfileHint");
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Creates no built-in types; it empties the profile list and asks the user to add types by
        /// hand.
        /// </summary>
        private void BuildDefaultProfilesInternal()
        {
            Profiles.Clear();
            Log("SYS", "Cleared default device types — please create device types manually via Type Manager");
        }

        /// <summary>
        /// Turns one block of register values into display fields, in address order. A definition
        /// of length 2 consumes two values and its second address is skipped; an address with no
        /// matching definition is shown as "(Undefined) 0xNNNN" with its raw value. Example: start
        /// 0x10, three values, a length-2 scalar at 0x10 gives one field for 0x10 and 0x11, then an
        /// undefined field for 0x12.
        /// </summary>
        private List<ResultField> BuildResultFields(byte slave, byte functionCode, ushort startAddress, ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            var fields = new List<ResultField>();
            if (values == null || values.Length == 0) return fields;
            // Index of the first value not yet consumed; set past a two-register pair so its low
            // half is not shown again.
            ushort nextUnreadIndex = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (i < nextUnreadIndex) continue;
                ushort regAddr = (ushort)(startAddress + i);
                var key = new RegisterKey(slave, functionCode, regAddr);
                RegisterDefinition def = null;
                if (lookup != null) lookup.TryGetValue(key, out def);

                if (def != null && def.Length == 1 && def.ValueMode == ValueMode.BitField)
                {
                    var field = BuildBitFieldAggregated(def, values[i], false);
                    field.Address = regAddr;
                    fields.Add(field);
                }
                else if (def != null && def.Length == 2 && def.ValueMode == ValueMode.BitField && i + 1 < values.Length)
                {
                    // High word first: values 0x0001 and 0x0002 combine to 0x00010002.
                    uint combined32 = ((uint)values[i] << 16) | values[i + 1];
                    var field = BuildBitFieldAggregated(def, combined32, true);
                    field.Address = regAddr;
                    fields.Add(field);
                    nextUnreadIndex = (ushort)(i + 2);
                }
                else if (def != null && def.Length == 2 && i + 1 < values.Length)
                {
                    var field = BuildScalarField(def, values, i);
                    field.Address = regAddr;
                    fields.Add(field);
                    nextUnreadIndex = (ushort)(i + 2);
                }
                else if (def != null && def.Length == 1)
                {
                    var field = BuildScalarField(def, values, i);
                    field.Address = regAddr;
                    fields.Add(field);
                }
                else
                {
                    fields.Add(new ResultField
                    {
                        Name = string.Format("(Undefined) 0x{0:X4}", regAddr),
                        Address = regAddr,
                        Value = values[i].ToString(CultureInfo.InvariantCulture),
                        Unit = "",
                        IsNumeric = true
                    });
                }
            }
            return fields;
        }

        /// <summary>
        /// Builds one parent field for a bit-field register with one sub-field per configured bit
        /// field. The parent name falls back to the hex address when DisplayName is empty.
        /// </summary>
        private static ResultField BuildBitFieldAggregated(RegisterDefinition def, uint raw32, bool is32)
        {
            var field = new ResultField
            {
                Name = string.IsNullOrEmpty(def.DisplayName) ? string.Format("0x{0:X4}", def.Address) : def.DisplayName,
                Value = is32 ? ("0x" + raw32.ToString("X8", CultureInfo.InvariantCulture)) : (raw32 & 0xFFFF).ToString(CultureInfo.InvariantCulture),
                Unit = "",
                IsNumeric = false
            };
            if (def.BitFields != null)
            {
                foreach (var bf in def.BitFields)
                {
                    int extracted = is32 ? bf.Extract(raw32) : bf.Extract((ushort)(raw32 & 0xFFFF));
                    string text = bf.FormatValue(extracted);
                    field.SubFields.Add(new ResultField
                    {
                        Name = bf.DisplayName,
                        Value = text,
                        Unit = "",
                        IsNumeric = false
                    });
                }
            }
            return field;
        }

        /// <summary>
        /// Value-map registers show the mapped text for the raw number, or the number itself when
        /// nothing matches or the text is empty; other registers show the interpreted value with up
        /// to three decimals, so 12.34567 becomes "12.346" and 5 becomes "5".
        /// </summary>
        private static ResultField BuildScalarField(RegisterDefinition def, ushort[] values, int index)
        {
            double inter = def.GetRawNumeric(values, index);
            string mapped;
            if (def.ValueMode == ValueMode.ValueMap)
            {
                string text;
                bool matched = def.TryGetMappedText(inter, out text);
                mapped = (matched && !string.IsNullOrEmpty(text)) ? text : inter.ToString(CultureInfo.InvariantCulture);
                return new ResultField
                {
                    Name = def.DisplayName,
                    Value = mapped,
                    Unit = "",
                    IsNumeric = false
                };
            }
            var interp = def.Interpret(values, index);
            return new ResultField
            {
                Name = def.DisplayName,
                Value = interp.ToString("0.###", CultureInfo.InvariantCulture),
                Unit = def.Unit ?? "",
                IsNumeric = true
            };
        }

        /// <summary>
        /// Builds history items only for registers that have a definition with SaveHistory set;
        /// undefined registers are skipped. The walk skips the second half of pairs like
        /// BuildResultFields, but a length-2 definition at the end of the block is dropped instead
        /// of shown raw.
        /// </summary>
        private List<RegisterHistoryItem> BuildHistoryItems(byte slave, byte functionCode, ushort startAddress,
            ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            var items = new List<RegisterHistoryItem>();
            if (values == null || values.Length == 0 || lookup == null) return items;
            ushort nextUnreadIndex = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (i < nextUnreadIndex) continue;
                ushort regAddr = (ushort)(startAddress + i);
                RegisterDefinition def;
                if (!lookup.TryGetValue(new RegisterKey(slave, functionCode, regAddr), out def))
                    continue;
                if (def == null || !def.SaveHistory)
                    continue;

                // Key made of function code and address in hex, e.g. function 4, address 7 gives
                // "04:0007".
                string regKey = string.Format(CultureInfo.InvariantCulture, "{0:X2}:{1:X4}", functionCode, regAddr);

                // Two-register values that are not bit fields always go through Interpret, even in
                // value-map mode.
                if (def.Length == 2 && i + 1 < values.Length)
                {
                    // 32-bit: combined register pair
                    if (def.ValueMode == ValueMode.BitField)
                    {
                        uint combined32 = ((uint)values[i] << 16) | values[i + 1];
                        AddBitFieldHistoryItems(items, def, regKey, combined32, true);
                    }
                    else
                    {
                        items.Add(new RegisterHistoryItem
                        {
                            RegisterKey = regKey,
                            RegisterName = def.DisplayName,
                            DisplayValue = def.Interpret(values, i).ToString("0.###", CultureInfo.InvariantCulture),
                            Unit = def.Unit ?? ""
                        });
                    }
                    nextUnreadIndex = (ushort)(i + 2);
                }
                else if (def.Length == 1)
                {
                    if (def.ValueMode == ValueMode.BitField)
                    {
                        AddBitFieldHistoryItems(items, def, regKey, values[i], false);
                    }
                    else
                    {
                        string displayText;
                        if (def.ValueMode == ValueMode.ValueMap)
                        {
                            double raw = def.GetRawNumeric(values, i);
                            string mapped;
                            bool matched = def.TryGetMappedText(raw, out mapped);
                            displayText = (matched && !string.IsNullOrEmpty(mapped))
                                ? mapped
                                : raw.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            displayText = def.Interpret(values, i).ToString("0.###", CultureInfo.InvariantCulture);
                        }
                        items.Add(new RegisterHistoryItem
                        {
                            RegisterKey = regKey,
                            RegisterName = def.DisplayName,
                            DisplayValue = displayText,
                            Unit = def.Unit ?? ""
                        });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Adds one item per bit field, except when the range test says the reading is over range:
        /// the range field is then recorded as "OL" and the unit field is left out. The test needs
        /// both a unit field and a range field and uses the extracted values without ScaleFactor.
        /// </summary>
        private static void AddBitFieldHistoryItems(List<RegisterHistoryItem> items, RegisterDefinition def,
            string regKey, uint raw32, bool is32)
        {
            if (def.BitFields == null) return;

            int overRangeIdx = -1;
            int rangeIdx = -1;
            for (int bfIdx = 0; bfIdx < def.BitFields.Count; bfIdx++)
            {
                var bf = def.BitFields[bfIdx];
                // The unit field is the last one whose mappings include one of the Ω texts; the
                // range field is the first one without them.
                if (bf.Mappings != null && bf.Mappings.Any(m => m.Text == "KΩ" || m.Text == "MΩ" || m.Text == "GΩ" || m.Text == "TΩ"))
                    overRangeIdx = bfIdx;
                else if (rangeIdx < 0)
                    rangeIdx = bfIdx;
            }
            bool isOverRange = false;
            if (overRangeIdx >= 0 && rangeIdx >= 0)
            {
                var rangeBf = def.BitFields[rangeIdx];
                var ovBf = def.BitFields[overRangeIdx];
                int rangeVal = is32 ? rangeBf.Extract(raw32) : rangeBf.Extract((ushort)(raw32 & 0xFFFF));
                int ovVal = is32 ? ovBf.Extract(raw32) : ovBf.Extract((ushort)(raw32 & 0xFFFF));
                double lower;
                // Scales the range value by the unit code before comparing it with 50. Example:
                // range 60 with code 2 stays 60 and is over range; range 60 with code 1 becomes
                // 0.06 and is not. Unknown codes leave the value unscaled.
                switch (ovVal)
                {
                    case 0: lower = rangeVal / 1000000.0; break;
                    case 1: lower = rangeVal / 1000.0; break;
                    case 2: lower = rangeVal; break;
                    case 3: lower = rangeVal * 1000.0; break;
                    default: lower = rangeVal; break;
                }
                isOverRange = lower > 50.0;
            }

            for (int bfIdx = 0; bfIdx < def.BitFields.Count; bfIdx++)
            {
                var bf = def.BitFields[bfIdx];
                int extracted = is32 ? bf.Extract(raw32) : bf.Extract((ushort)(raw32 & 0xFFFF));
                string text = bf.FormatValue(extracted);
                // The range field keeps its name but shows "OL".
                if (isOverRange && bfIdx == rangeIdx)
                    text = "OL";
                else if (isOverRange && bfIdx == overRangeIdx)
                    continue;
                items.Add(new RegisterHistoryItem
                {
                    RegisterKey = regKey,
                    RegisterName = bf.DisplayName,
                    DisplayValue = text,
                    Unit = ""
                });
            }
        }

        /// <summary>
        /// RegisterCount comes from the values actually received, not from the command.
        /// </summary>
        private ResultGroup BuildResultGroup(byte slave, byte functionCode, ushort startAddress, string commandName,
            ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            return new ResultGroup
            {
                CommandName = commandName,
                FunctionCode = functionCode,
                StartAddress = startAddress,
                RegisterCount = values == null ? 0 : values.Length,
                Fields = BuildResultFields(slave, functionCode, startAddress, values, lookup)
            };
        }

        /// <summary>
        /// Stores numeric values per register in the row's cache for ApplyBuiltInJudgments. An
        /// undefined register stores its raw word; a bit-field register stores each sub-field's
        /// scaled value under a key that adds the sub-field index; a scalar stores its raw numeric
        /// value.
        /// </summary>
        private void UpdateRawValueCache(PollTarget row, byte slave, byte functionCode, ushort startAddress,
            ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            if (row == null || values == null || values.Length == 0) return;
            var cache = row.RawValueCache;
            for (int i = 0; i < values.Length; i++)
            {
                ushort regAddr = (ushort)(startAddress + i);
                RegisterDefinition def = null;
                if (lookup != null) lookup.TryGetValue(new RegisterKey(slave, functionCode, regAddr), out def);
                if (def == null)
                {
                    cache[new RegisterKey(slave, functionCode, regAddr)] = values[i];
                    continue;
                }
                // For a length-2 bit field at the last value of the block, only that word is used,
                // but extraction still goes through the 32-bit overload.
                if (def.ValueMode == ValueMode.BitField)
                {
                    // Check for 32-bit combining
                    uint raw32;
                    int step;
                    if (def.Length == 2 && i + 1 < values.Length)
                    {
                        raw32 = ((uint)values[i] << 16) | values[i + 1];
                        step = 2;
                    }
                    else
                    {
                        raw32 = values[i];
                        step = 1;
                    }
                    // Store per-sub-field extracted values
                    if (def.BitFields != null)
                    {
                        for (int bfIdx = 0; bfIdx < def.BitFields.Count; bfIdx++)
                        {
                            int ext = def.Length == 2
                                ? def.BitFields[bfIdx].Extract(raw32)
                                : def.BitFields[bfIdx].Extract((ushort)(raw32 & 0xFFFF));
                            // Example: an extracted 12 with ScaleFactor 0.1 is cached as 1.2.
                            double scaled = ext * def.BitFields[bfIdx].ScaleFactor;
                            cache[new RegisterKey(slave, functionCode, regAddr, bfIdx)] = scaled;
                        }
                    }
                    // Moves past the low word of a pair, matching the skip done by the result and
                    // history builders.
                    if (step == 2) i++; // skip second half of a pair
                }
                else if (def.Length == 2 && i + 1 < values.Length)
                {
                    cache[new RegisterKey(slave, functionCode, regAddr)] = def.GetRawNumeric(values, i);
                    i++; // skip second half of a pair
                }
                else
                {
                    cache[new RegisterKey(slave, functionCode, regAddr)] = def.GetRawNumeric(values, i);
                }
            }
        }

        /// <summary>
        /// Sets display flags on a row's fields from its cached values; only non-editable profiles
        /// are judged. Each bit-field register with both a range field and a unit field gets an
        /// over-range flag, and one profile selected by a fixed ProfileId also gets an alarm flag.
        /// </summary>
        private void ApplyBuiltInJudgments(PollTarget row, byte slave)
        {
            if (row == null || row.Profile == null) return;
            if (row.Profile.IsEditable) return;
            var cache = row.RawValueCache;

            // Per-sub-field over-range detection
            foreach (var r in row.Profile.Registers)
            {
                if (r.ValueMode != ValueMode.BitField) continue;
                if (r.BitFields == null) continue;
                int rangeIdx = -1, overRangeIdx = -1;
                for (int i = 0; i < r.BitFields.Count; i++)
                {
                    var bf = r.BitFields[i];
                    if (bf.Mappings != null && bf.Mappings.Any(m => m.Text == "KΩ" || m.Text == "MΩ" || m.Text == "GΩ" || m.Text == "TΩ"))
                        overRangeIdx = i;
                    else if (rangeIdx < 0)
                        rangeIdx = i;
                }
                // Registers without both kinds of field are skipped and their flag is left
                // untouched.
                if (rangeIdx < 0 || overRangeIdx < 0) continue;

                double rangeVal, ovVal;
                double? rangeCached = null;
                int? ovCached = null;
                if (cache.TryGetValue(new RegisterKey(slave, r.FunctionCode, r.Address, rangeIdx), out rangeVal))
                    rangeCached = rangeVal;
                if (cache.TryGetValue(new RegisterKey(slave, r.FunctionCode, r.Address, overRangeIdx), out ovVal))
                    ovCached = (int)ovVal;

                // A field not yet shown for the row cannot be flagged, so the register is skipped.
                var field = row.FindField(r.FunctionCode, r.Address);
                if (field == null) continue;
                // Until both values have been cached, the flag is cleared rather than judged.
                if (!rangeCached.HasValue || !ovCached.HasValue)
                {
                    field.IsOverRange = false;
                    continue;
                }
                double lowerRange;
                // Same scaling as in the history: cached range 60 with unit code 3 gives 60000,
                // which is above 50, so the field is flagged.
                switch (ovCached.Value)
                {
                    case 0: lowerRange = rangeCached.Value / 1000000.0; break;
                    case 1: lowerRange = rangeCached.Value / 1000.0; break;
                    case 2: lowerRange = rangeCached.Value; break;
                    case 3: lowerRange = rangeCached.Value * 1000.0; break;
                    default: lowerRange = rangeCached.Value; break;
                }
                field.IsOverRange = lowerRange > 50.0;
            }

            // Applies to this one ProfileId only: the cached value at function 4, address 7
            // decides the alarm flag on the fields at addresses 0 and 7.
            if (row.Profile.ProfileId == "9f2f548b7ab441e48d4c59630ef91558")
            {
                double? r04Cached = null;
                double v;
                if (cache.TryGetValue(new RegisterKey(slave, 4, 0x0007), out v))
                    r04Cached = v;

                var r04Field = row.FindField(4, 0);
                var r07Field = row.FindField(4, 7);

                if (r04Field != null)
                {
                    // The address 7 field is missing until a result has covered that register.
                    if (!r04Cached.HasValue)
                    {
                        r04Field.IsAlarming = false;
                        if (r07Field != null) r07Field.IsAlarming = false;
                    }
                    else
                    {
                        // Compared within 1e-9 because cached values are doubles that may come
                        // from scaling.
                        bool isAlarm = Math.Abs(r04Cached.Value - 1.0) < 0.000000001;
                        r04Field.IsAlarming = isAlarm;
                        if (r07Field != null) r07Field.IsAlarming = isAlarm;
                    }
                }
            }
        }

        /// <summary>
        /// Lists ports in sorted order and keeps the previous selection when it still exists,
        /// otherwise selects the first port or none. Failures are logged.
        /// </summary>
        private void RefreshPorts()
        {
            try
            {
                string[] names = SerialPort.GetPortNames();
                Array.Sort(names);
                string previous = SelectedPort;
                AvailablePorts.Clear();
                foreach (string n in names) AvailablePorts.Add(n);
                if (AvailablePorts.Contains(previous)) SelectedPort = previous;
                else SelectedPort = names.Length > 0 ? names[0] : null;
                Log("SYS", names.Length > 0 ? "Scanned ports: " + string.Join(", ", names) : "No available ports found");
            }
            catch (Exception ex) { Log("ERR", "Failed to scan ports: " + ex.Message); }
        }

        /// <summary>
        /// Closes the port if it is open; otherwise validates the settings, opens the port off the
        /// UI thread and marks it open. A bad setting is logged and nothing is opened.
        /// </summary>
        private async void ExecuteTogglePort()
        {
            if (IsPortOpen)
            {
                await ClosePortAsync();
                return;
            }

            string portName = SelectedPort;
            if (string.IsNullOrEmpty(portName))
            {
                Log("ERR", "Please select a port first");
                return;
            }
            int baud;
            // Accepted baud rates are 300 to 256000 inclusive; "abc" or 100 are rejected.
            if (!int.TryParse(BaudRateText, NumberStyles.Integer, CultureInfo.InvariantCulture, out baud) || baud < 300 || baud > 256000)
            {
                Log("ERR", "Invalid baud rate: please enter an integer between 300~256000");
                return;
            }
            int dataBits;
            if (!int.TryParse(DataBitsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out dataBits) || dataBits < 5 || dataBits > 8)
            {
                Log("ERR", "Invalid data bits: please enter an integer between 5~8");
                return;
            }

            try
            {
                // Set before opening so the toggle button is disabled while Open runs.
                IsBusy = true;
                var config = new SerialPortConfig
                {
                    PortName = portName,
                    BaudRate = baud,
                    DataBits = dataBits,
                    Parity = IndexToParity(ParityIndex),
                    StopBits = IndexToStopBits(StopBitsIndex),
                    Handshake = IndexToHandshake(FlowControlIndex)
                };

                // Exceptions from Open come back through the await to the catch below, and
                // IsPortOpen stays false.
                await Task.Run(() => _service.Open(config));
                IsPortOpen = true;
                Log("SYS", string.Format(
                    "Port opened: {0}, {1} baud, {2} data bits, {3} stop bits, {4}, flow control {5} (read/write timeouts configured per device type)",
                    portName, baud, dataBits, IndexToStopBitsText(StopBitsIndex), IndexToParityText(ParityIndex), IndexToHandshakeText(FlowControlIndex)));
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to open port: " + ex.Message);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Stops polling before closing, because the engine uses the same service; IsPortOpen is
        /// set false only when Close succeeds.
        /// </summary>
        private async Task ClosePortAsync()
        {
            try
            {
                IsBusy = true;
                if (_engine.IsRunning)
                    await StopPollingInternalAsync();

                await Task.Run(() => _service.Close());
                IsPortOpen = false;
                Log("SYS", "Port closed");
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to close port: " + ex.Message);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Runs the row's selected predefined command once. A write (function 6) builds its value,
        /// handles the address-change special case, or writes and shows the written value as a
        /// one-register result; a read fetches the registers and shows them. Both feed the row and
        /// the history.
        /// </summary>
        private async void ExecutePredefinedCommand(PollTarget target)
        {
            if (target == null) return;
            byte slave;
            if (!TryGetSlave(target.SlaveText, out slave)) return;
            var cmd = target.SelectedPredefinedCommand;
            if (cmd == null)
            {
                Log("ERR", "Please select a predefined command to execute");
                return;
            }
            // Repeats the CanExecute rule in case the command runs while polling.
            if (cmd.SpecialType == SpecialCommandType.ModifySlaveAddress && _isPolling)
            {
                Log("ERR", string.Format("\"{0}\" cannot be executed during polling; stop polling first", cmd.Name));
                return;
            }
            try
            {
                // Every early return inside this try still passes through finally, so IsBusy is
                // always reset.
                IsBusy = true;
                if (cmd.FunctionCode == 6)
                {
                    ushort writeValue;
                    string detail;
                    // TryBuildWriteValue logs its own reason when it fails.
                    if (!TryBuildWriteValue(slave, cmd, target.PredefinedWriteValueText, target, out writeValue, out detail))
                        return;

                    if (cmd.SpecialType == SpecialCommandType.ModifySlaveAddress)
                    {
                        // The write value was checked against 1–255 by the user range set in
                        // normalization, so the byte cast keeps it whole.
                        byte newAddr = (byte)writeValue;
                        if (newAddr == slave)
                        {
                            Log("ERR", string.Format("Skipped \"{0}\": new address ({1}) is the same as current address", cmd.Name, newAddr));
                            return;
                        }

                        // Refuses a new address that another row in the table already uses.
                        PollTarget conflictRow = null;
                        foreach (var t in PollTargets)
                        {
                            if (ReferenceEquals(t, target)) continue;
                            byte s;
                            if (TryGetSlave(t.SlaveText, out s) && s == newAddr)
                            {
                                conflictRow = t;
                                break;
                            }
                        }
                        if (conflictRow != null)
                        {
                            Log("ERR", string.Format("Skipped \"{0}\": address {1} is already used by another card in the polling table; delete or modify that card first",
                                cmd.Name, newAddr));
                            return;
                        }

                        // Probes the new address with the read timeout of whatever profile that
                        // address would resolve to; a reply means another device already answers
                        // there.
                        int probeTimeout = GetReadTimeoutForSlave(newAddr);
                        bool occupied = await Task.Run(() => _service.ProbeSlaveExists(newAddr, probeTimeout, System.Threading.CancellationToken.None));
                        if (occupied)
                        {
                            var ask = MessageBox.Show(
                                string.Format("Device response detected at address {0}.\nContinuing will result in two slaves with the same address on the bus, possibly causing communication conflicts.\n\nModify anyway?", newAddr),
                                "Address Conflict Confirmation",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            if (ask != MessageBoxResult.Yes)
                            {
                                Log("SYS", string.Format("User cancelled \"{0}\": address {1} is occupied", cmd.Name, newAddr));
                                return;
                            }
                        }

                        // Uses the write timeout of the slave's current address, set on the
                        // service and also passed to the call.
                        int timeout = GetWriteTimeoutForSlave(slave);
                        _service.WriteTimeoutMs = timeout;
                        // Passes the new address as the last argument, where an ordinary write
                        // passes null.
                        await Task.Run(() => _service.WriteSingleRegister(slave, cmd.StartAddress, writeValue, System.Threading.CancellationToken.None, timeout, newAddr));
                        Log("SYS", string.Format("Predefined command \"{0}\" succeeded: slave address {1} → {2}",
                            cmd.Name, slave, newAddr));
                        target.IsOnline = true;
                        UpdatePollStatText();
                        // Changing SlaveText makes the row's handler move its index entry,
                        // re-resolve its profile and clear its results.
                        target.SlaveText = newAddr.ToString(CultureInfo.InvariantCulture);
                        target.MarkSlaveTextAccepted();
                        return;
                    }

                    int timeout2 = GetWriteTimeoutForSlave(slave);
                    _service.WriteTimeoutMs = timeout2;
                    await Task.Run(() => _service.WriteSingleRegister(slave, cmd.StartAddress, writeValue, System.Threading.CancellationToken.None, timeout2, null));

                    Log("SYS", string.Format("Predefined command \"{0}\" write succeeded: slave {1}, 0x{2:X4} = 0x{3:X4}({4})",
                        cmd.Name, slave, cmd.StartAddress, writeValue, detail));
                    target.IsOnline = true;
                    UpdatePollStatText();

                    // Shows the written value as though register StartAddress had been read with
                    // function 3, so function-3 definitions at that address format it.
                    var writeAfterLookup = BuildRegisterLookup(new byte[] { slave });
                    var writeAfterValues = new ushort[] { writeValue };
                    var writeAfterFields = BuildResultFields(slave, 0x03,
                        cmd.StartAddress, writeAfterValues, writeAfterLookup);
                    var writeGroup = new ResultGroup
                    {
                        CommandName = cmd.Name,
                        FunctionCode = 0x03,
                        StartAddress = cmd.StartAddress,
                        RegisterCount = 1,
                        Fields = writeAfterFields
                    };
                    // Goes through _slaveIndex, so the row is updated whether or not polling is
                    // running.
                    WriteRowResults(slave, writeGroup, writeAfterValues, writeAfterLookup);
                    RecordPredefinedHistory(slave, target, 0x03, cmd.StartAddress, writeAfterValues, writeAfterLookup);
                    return;
                }
                else
                {
                    int timeout = GetReadTimeoutForSlave(slave);
                    _service.ReadTimeoutMs = timeout;
                    // A count below 1 is raised to 1.
                    var count = cmd.RegisterCount < 1 ? (ushort)1 : cmd.RegisterCount;
                    var fc = cmd.FunctionCode;
                    var startAddress = cmd.StartAddress;
                    // Function 4 reads input registers; any other code reads holding registers.
                    var values = await Task.Run(() => fc == 0x04
                        ? _service.ReadInputRegisters(slave, startAddress, count, System.Threading.CancellationToken.None, timeout)
                        : _service.ReadHoldingRegisters(slave, startAddress, count, System.Threading.CancellationToken.None, timeout));

                    var cmdAfterLookup = BuildRegisterLookup(new byte[] { slave });
                    var cmdAfterGroup = new ResultGroup
                    {
                        CommandName = cmd.Name,
                        FunctionCode = fc,
                        StartAddress = startAddress,
                        RegisterCount = count,
                        Fields = BuildResultFields(slave, fc, startAddress, values, cmdAfterLookup)
                    };
                    WriteRowResults(slave, cmdAfterGroup, values, cmdAfterLookup);
                    RecordPredefinedHistory(slave, target, fc, startAddress, values, cmdAfterLookup);
                    Log("SYS", string.Format("Predefined command \"{0}\" read succeeded (0x{1:X2}): slave {2}, start 0x{3:X4}, count {4}",
                        cmd.Name, fc, slave, startAddress, count));
                }
                target.IsOnline = true;
                UpdatePollStatText();
            }
            catch (TimeoutException ex)
            {
                // No answer marks the slave offline.
                target.IsOnline = false;
                UpdatePollStatText();
                Log("ERR", string.Format("Predefined command \"{0}\" failed (slave {1} no response): {2}",
                    cmd.Name, slave, ex.Message));
            }
            catch (ModbusException mex)
            {
                // An exception response means the slave answered, so it is counted as online.
                target.IsOnline = true;
                UpdatePollStatText();
                Log("ERR", string.Format("Predefined command \"{0}\" failed (slave {1} returned exception response): {2}",
                    cmd.Name, slave, mex.Message));
            }
            catch (IOException ioex)
            {
                // A serial error marks the slave offline.
                target.IsOnline = false;
                UpdatePollStatText();
                Log("ERR", string.Format("Predefined command \"{0}\" failed (serial communication error): {1}",
                    cmd.Name, ioex.Message));
            }
            catch (Exception ex)
            {
                // Any other failure leaves the slave counted as online.
                target.IsOnline = true;
                UpdatePollStatText();
                Log("ERR", string.Format("Predefined command \"{0}\" failed: {1}", cmd.Name, ex.Message));
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Builds the 16-bit value to write. Fixed mode uses the stored value; user-input mode
        /// parses the text and checks it against the command's range; mask mode ORs each segment's
        /// value into its bit position. Returns false with a logged reason on bad input.
        /// </summary>
        private bool TryBuildWriteValue(byte slave, CommandDefinition cmd, string writeValueText, PollTarget target, out ushort writeValue, out string detail)
        {
            writeValue = 0;
            detail = "";
            if (cmd.WriteMode == WriteDataMode.FixedValue)
            {
                writeValue = cmd.FixedValue;
                detail = "Fixed Value";
                return true;
            }
            if (cmd.WriteMode == WriteDataMode.UserInput)
            {
                int parsed;
                if (!int.TryParse((writeValueText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ||
                    parsed < cmd.UserInputMin || parsed > cmd.UserInputMax)
                {
                    Log("ERR", string.Format("Skipped \"{0}\": write value must be an integer between {1}~{2} (current \"{3}\")",
                        cmd.Name, cmd.UserInputMin, cmd.UserInputMax, writeValueText));
                    return false;
                }
                writeValue = (ushort)parsed;
                detail = string.Format("User Input ({0}~{1})", cmd.UserInputMin, cmd.UserInputMax);
                return true;
            }
            // MaskBits
            if (cmd.BitFieldSegments.Count == 0)
            {
                Log("ERR", string.Format("Skipped \"{0}\": MaskBits command has no bit field segments configured", cmd.Name));
                return false;
            }
            // Segment values come from the row's current selections by index, otherwise from the
            // segment's first option, otherwise 0.
            writeValue = 0;
            int segCount = 0;
            var selections = target != null ? target.CurrentBitFieldSelections : null;
            for (int i = 0; i < cmd.BitFieldSegments.Count; i++)
            {
                var seg = cmd.BitFieldSegments[i];
                int fieldVal;
                if (selections != null && i < selections.Count)
                    fieldVal = selections[i].SelectedFieldValue;
                else
                    fieldVal = (seg.Options != null && seg.Options.Count > 0) ? seg.Options[0].FieldValue : 0;
                // Example: start 0, count 2, value 3 gives 0x0003; start 4, count 3, value 5 adds
                // 0x0050, for 0x0053 in total. A value too wide is cut by the mask, so 9 in two
                // bits writes 1.
                int mask = (1 << seg.BitCount) - 1;
                writeValue = (ushort)(writeValue | ((fieldVal & mask) << seg.StartBit));
                segCount++;
            }
            detail = string.Format("Multi-seg direct write 0x{0:X4} ({1} seg)", writeValue, segCount);
            return true;
        }

        /// <summary>
        /// Puts a manual result onto the row found in _slaveIndex: cache first, then the result
        /// group, the time stamp and the built-in judgments, which read the cache just filled.
        /// </summary>
        private void WriteRowResults(byte slave, ResultGroup group, ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            PollTarget row;
            if (!_slaveIndex.TryGetValue(slave, out row)) return;
            UpdateRawValueCache(row, slave, group.FunctionCode, group.StartAddress, values, lookup);
            row.UpsertResult(group);
            row.LastUpdatedText = DateTime.Now.ToString("HH:mm:ss");
            ApplyBuiltInJudgments(row, slave);
        }

        /// <summary>
        /// Records history only when at least one register with SaveHistory produced an item; the
        /// profile id is empty when the row has no profile.
        /// </summary>
        private void RecordPredefinedHistory(byte slave, PollTarget target, byte functionCode,
            ushort startAddress, ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            var items = BuildHistoryItems(slave, functionCode, startAddress, values, lookup);
            if (items.Count == 0) return;
            string profileId = (target != null && target.Profile != null) ? target.Profile.ProfileId : "";
            History.Add(new HistoryEntry
            {
                Timestamp = DateTime.Now,
                SlaveAddress = slave,
                DeviceTypeId = profileId,
                Items = items
            });
        }

        /// <summary>
        /// Validates the cycle and every row, builds one config per usable slave and starts the
        /// engine. An invalid address or interval stops the whole start; a duplicate address, a
        /// missing profile or a profile without valid poll commands only skips that row.
        /// </summary>
        private async void ExecuteStartPolling()
        {
            int cycleSeconds;
            // Example: "10" gives 10000 ms, which must lie within the engine's minimum and maximum
            // cycle periods.
            if (!int.TryParse(PollCycleSecondsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out cycleSeconds) || cycleSeconds * 1000 < PollingEngine.MinCyclePeriodMs || cycleSeconds * 1000 > PollingEngine.MaxCyclePeriodMs)
            {
                Log("ERR", string.Format("Invalid poll cycle: must be an integer between {0}~{1} (s)", PollingEngine.MinCyclePeriodMs / 1000, PollingEngine.MaxCyclePeriodMs / 1000));
                return;
            }

            int cyclePeriodMs = cycleSeconds * 1000;

            if (PollTargets.Count == 0)
            {
                Log("ERR", "Please add at least one polling slave first");
                return;
            }

            var slaveMap = new Dictionary<byte, PollTarget>();
            var slaveConfigs = new List<PollSlaveConfig>();
            for (int i = 0; i < PollTargets.Count; i++)
            {
                var row = PollTargets[i];
                byte slave;
                // The row number in the log is one-based.
                if (!TryParseSlaveAddress(row.SlaveText, out slave))
                {
                    Log("ERR", string.Format("Polling table row {0}: invalid slave address", i + 1));
                    return;
                }
                // The first row with an address wins; later duplicates are skipped.
                if (slaveMap.ContainsKey(slave))
                {
                    Log("ERR", string.Format("Polling table row {0}: slave {1} is duplicated; row skipped", i + 1, slave));
                    continue;
                }

                // An empty interval means 0, no wait; otherwise it must lie within the engine's
                // limits.
                int interval = 0;
                if (!string.IsNullOrWhiteSpace(row.IntervalText))
                {
                    if (!int.TryParse(row.IntervalText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out interval) || interval < PollingEngine.MinIntervalMs || interval > PollingEngine.MaxIntervalMs)
                    {
                        Log("ERR", string.Format("Polling table row {0}: invalid frame interval; must be empty (no wait) or an integer between {1}~{2} (ms)", i + 1, PollingEngine.MinIntervalMs, PollingEngine.MaxIntervalMs));
                        return;
                    }
                }

                var profile = ResolveProfileForSlave(slave);
                // The row is updated to the resolved profile even when it is skipped below.
                row.Profile = profile;
                row.RefreshDerivedColumns();
                if (profile == null)
                {
                    Log("ERR", string.Format("Slave {0} has no device type bound; skipped", slave));
                    continue;
                }
                if (profile.PollCommands == null || profile.PollCommands.Count == 0)
                {
                    Log("ERR", string.Format("Slave {0} type \"{1}\" has no polling commands configured; skipped", slave, profile.ProfileName));
                    continue;
                }

                var config = new PollSlaveConfig
                {
                    SlaveAddress = slave,
                    IntervalMs = interval,
                    ReadTimeoutMs = profile.ReadTimeoutMs,
                    Commands = new List<PollCommandConfig>()
                };

                foreach (var cmd in profile.PollCommands)
                {
                    if (cmd == null) continue;
                    // Only function 3 and 4 reads are polled; any other code in the poll list is
                    // skipped silently.
                    if (cmd.FunctionCode != 3 && cmd.FunctionCode != 4)
                        continue;
                    ushort frs = cmd.RegisterCount;
                    if (frs < 1 || frs > 125)
                    {
                        Log("ERR", string.Format("Slave {0} command \"{1}\" count invalid ({2}); command skipped", slave, cmd.Name, frs));
                        continue;
                    }
                    config.Commands.Add(new PollCommandConfig
                    {
                        SlaveAddress = slave,
                        Name = cmd.Name,
                        FunctionCode = cmd.FunctionCode,
                        StartAddress = cmd.StartAddress,
                        RegisterCount = frs
                    });
                }

                if (config.Commands.Count == 0)
                {
                    Log("ERR", string.Format("Slave {0} has no valid polling commands; skipped", slave));
                    continue;
                }

                slaveConfigs.Add(config);
                slaveMap[slave] = row;
            }

            if (slaveConfigs.Count == 0)
            {
                Log("ERR", "No slaves to poll: please configure at least one polling command for the bound type");
                return;
            }

            // The map is set before the try block, so it stays in place even if Start throws.
            _activeSlaveMap = slaveMap;

            try
            {
                IsBusy = true;
                // Every row starts offline, so the online count reflects only answers from this
                // run.
                foreach (var t in PollTargets) t.IsOnline = false;
                _activeLookup = BuildRegisterLookup(slaveConfigs.Select(c => c.SlaveAddress));
                // The service gets the largest timeout among the slaves: profiles at 1000 and 2000
                // give 2000; each slave config still carries its own timeout.
                int maxTimeout = slaveConfigs.Max(c => c.ReadTimeoutMs);
                if (maxTimeout > 0) _service.ReadTimeoutMs = maxTimeout;
                // Start runs off the UI thread; old results are cleared only after it returns
                // without an exception.
                await Task.Run(() => _engine.Start(slaveConfigs, cyclePeriodMs));
                foreach (var row in slaveMap.Values) row.ClearResults();
                IsPolling = true;
                Log("SYS", string.Format("Multi-slave polling started: {0} slaves / {1} commands, poll cycle {2}s (each slave's read timeout from its bound device type)",
                    slaveConfigs.Count,
                    slaveConfigs.Sum(c => c.Commands.Count),
                    cycleSeconds));
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to start polling: " + ex.Message);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Wraps the stop in the busy flag and logs any failure.
        /// </summary>
        private async void ExecuteStopPolling()
        {
            try
            {
                IsBusy = true;
                await StopPollingInternalAsync();
            }
            catch (Exception ex)
            {
                Log("ERR", "Failed to stop polling: " + ex.Message);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Passes 3000 to Stop, whose result decides which log line is written; IsPolling becomes
        /// false either way.
        /// </summary>
        private async Task StopPollingInternalAsync()
        {
            bool stoppedCleanly = await Task.Run(() => _engine.Stop(3000));
            IsPolling = false;

            Log("SYS", stoppedCleanly
                ? "Polling stopped; no residual read operations"
                : "Polling stopped, but in-flight operations timed out; please check device connections");
        }

        /// <summary>
        /// Forwards a frame from the service to the log panel.
        /// </summary>
        private void OnFrameTransferred(string direction, string hex)
        {
            // 未开关注通信报文时，丢弃 TX/RX（由轮询引擎触发的通信日志）；SYS/ERR 始终保留
            if (!_showCommLog && (direction == "TX" || direction == "RX"))
                return;

            // 仅在需要写入日志面板时才投递到 UI 线程，避免无日志项时的纯跨线程开销
            _uiDispatcher.BeginInvoke((Action)(() => Log(direction, hex)));
        }

        /// <summary>
        /// Handles one successful poll command: history is built and stored right away on the
        /// calling thread, then the row update is posted to the dispatcher. Both use the lookup
        /// captured at polling start.
        /// </summary>
        private void OnPollCommandSucceeded(PollCommandConfig config, ushort[] values)
        {
            PollTarget row = null;
            if (_activeSlaveMap != null)
                _activeSlaveMap.TryGetValue(config.SlaveAddress, out row);

            // 先在后台线程构建历史条目并压入历史队列 — 不依赖 UI 线程
            string profileId = (row != null && row.Profile != null) ? row.Profile.ProfileId : "";
            // Uses the same lookup as the row update, so history and display agree on which
            // registers are defined.
            var histItems = BuildHistoryItems(config.SlaveAddress, config.FunctionCode, config.StartAddress, values, _activeLookup);
            if (histItems.Count > 0)
            {
                History.Add(new HistoryEntry
                {
                    Timestamp = DateTime.Now,
                    SlaveAddress = config.SlaveAddress,
                    DeviceTypeId = profileId,
                    Items = histItems
                });
            }

            _uiDispatcher.BeginInvoke((Action)(() =>
            {
                // The row is looked up again on the UI thread through the active map.
                PollTarget r = FindSlaveRow(config.SlaveAddress);
                if (r != null)
                {
                    UpdateRawValueCache(r, config.SlaveAddress, config.FunctionCode, config.StartAddress, values, _activeLookup);
                    r.UpsertResult(BuildResultGroup(config.SlaveAddress, config.FunctionCode, config.StartAddress, config.Name, values, _activeLookup));
                    r.LastUpdatedText = DateTime.Now.ToString("HH:mm:ss");
                    ApplyBuiltInJudgments(r, config.SlaveAddress);
                }
            }));
        }

        /// <summary>
        /// Marks only the result group for this command's function code and start address as
        /// failed, then logs the engine's message.
        /// </summary>
        private void OnPollCommandFailed(PollCommandConfig config, string message)
        {
            _uiDispatcher.BeginInvoke((Action)(() =>
            {
                PollTarget r = FindSlaveRow(config.SlaveAddress);
                if (r != null)
                {
                    r.MarkResultFailed(ResultGroup.MakeKey(config.FunctionCode, config.StartAddress));
                }
                Log("ERR", message);
            }));
        }

        /// <summary>
        /// Marks the row offline, marks all its results failed and refreshes the counts.
        /// </summary>
        private void OnSlaveOffline(byte slave)
        {
            _uiDispatcher.BeginInvoke((Action)(() =>
            {
                PollTarget r = FindSlaveRow(slave);
                if (r != null)
                {
                    r.IsOnline = false;
                    r.MarkAllResultsFailed();
                }
                UpdatePollStatText();
            }));
        }

        /// <summary>
        /// Marks the row online without touching its results.
        /// </summary>
        private void OnSlaveOnline(byte slave)
        {
            _uiDispatcher.BeginInvoke((Action)(() =>
            {
                PollTarget r = FindSlaveRow(slave);
                if (r != null) r.IsOnline = true;
                UpdatePollStatText();
            }));
        }

        /// <summary>
        /// Always resets IsPolling, which re-enables the commands; the extra log line appears only
        /// for an error stop.
        /// </summary>
        private void OnPollingStopped(bool causedByError)
        {
            _uiDispatcher.BeginInvoke((Action)(() =>
            {
                IsPolling = false;
                if (causedByError)
                    Log("ERR", "Polling auto-stopped due to serial communication error (e.g. device unplugged/port disconnected); please check connections and restart polling");
            }));
        }

        /// <summary>
        /// Returns null when polling has never started or the address was not part of the last
        /// start.
        /// </summary>
        private PollTarget FindSlaveRow(byte slave)
        {
            if (_activeSlaveMap == null) return null;
            PollTarget row;
            if (!_activeSlaveMap.TryGetValue(slave, out row)) return null;
            return row;
        }

        /// <summary>
        /// Runs at once on the UI thread; from other threads it queues the action and returns
        /// without waiting.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (_uiDispatcher.CheckAccess())
            {
                action();
                return;
            }
            _uiDispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Appends a timestamped entry on the UI thread and trims the oldest entries past
        /// MaxLogLines. Safe to call from any thread.
        /// </summary>
        internal void Log(string direction, string message)
        {
            RunOnUiThread(() =>
            {
                LogLines.Add(new LogEntry { Timestamp = DateTime.Now, Direction = direction, Message = message });
                while (LogLines.Count > MaxLogLines) LogLines.RemoveAt(0);
            });
        }

        /// <summary>
        /// Accepts decimal or hex prefixed with 0x or &amp;H, within 0–65535. Examples: "0x1F"
        /// gives 31, "&amp;HFF" gives 255, "70000" fails.
        /// </summary>
        private static bool TryParseNumber(string text, out ushort value)
        {
            text = (text ?? string.Empty).Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || text.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
                return ushort.TryParse(text.Substring(2).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            return UInt16.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Unlike TryParseSlaveAddress, also accepts the &amp;H prefix, and logs an error on
        /// failure.
        /// </summary>
        private bool TryGetSlave(string text, out byte slave)
        {
            ushort raw;
            if (TryParseNumber(text, out raw) && raw >= 1 && raw <= 255)
            {
                slave = (byte)raw;
                return true;
            }
            Log("ERR", "Invalid slave address: must be a number between 1~255");
            slave = 0;
            return false;
        }

        /// <summary>
        /// Index order for parity, stop bits and handshake matches the text helpers below, so the
        /// log line describes the settings actually applied.
        /// </summary>
        private static Parity IndexToParity(int index)
        {
            switch (index)
            {
                case 1: return Parity.Odd;
                case 2: return Parity.Even;
                default: return Parity.None;
            }
        }

        private static StopBits IndexToStopBits(int index)
        {
            switch (index)
            {
                case 1: return StopBits.OnePointFive;
                case 2: return StopBits.Two;
                default: return StopBits.One;
            }
        }

        private static string IndexToParityText(int index)
        {
            switch (index)
            {
                case 1: return "Odd";
                case 2: return "Even";
                default: return "None";
            }
        }

        private static string IndexToStopBitsText(int index)
        {
            switch (index)
            {
                case 1: return "1.5";
                case 2: return "2";
                default: return "1";
            }
        }

        private static Handshake IndexToHandshake(int index)
        {
            switch (index)
            {
                case 1: return Handshake.RequestToSend;
                case 2: return Handshake.RequestToSendXOnXOff;
                case 3: return Handshake.XOnXOff;
                default: return Handshake.None;
            }
        }

        private static string IndexToHandshakeText(int index)
        {
            switch (index)
            {
                case 1: return "RTS";
                case 2: return "RTS+XOnXOff";
                case 3: return "XOnXOff";
                default: return "None";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on the calling thread.
        /// </summary>
        protected internal void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal by the default comparer.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Stops polling, closes the port, saves the config and disposes history; an empty profile
        /// list is not saved. Any exception is swallowed so closing the app is never blocked.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (_engine.IsRunning) _engine.Stop(3000);
                _service.Close();
                if (Profiles != null && Profiles.Count > 0)
                    SaveProfiles();
                if (History != null) History.Dispose();
            }
            catch { }
        }
    }
}
