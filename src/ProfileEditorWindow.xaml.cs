/*
 * Lets the user edit device profiles held by the main view model: registers with their value
 * mappings and bit fields, polling commands, and predefined commands with bit segments and
 * options. The window binds to the view model, follows profile switches by resyncing the
 * function-code check boxes, column choices and register filter, and keeps the register count text
 * current. At open, after a save and after a reload, it records a signature of each profile's
 * history-saving registers. When saving, it compares those signatures to find profiles whose
 * history layout changed and offers to clear their stored history. Saving and the history prompt
 * run once per window, either from the Close button or when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using InsulationResistanceOnlineMonitor.Communication;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    public partial class ProfileEditorWindow : Window
    {
        /// <summary>
        /// Shared with the rest of the application and outlives this window, so every handler
        /// attached to it in the constructor is detached in the Closed handler.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// Set while code itself writes the check boxes, so FuncCode04_CheckChanged does not echo
        /// those writes back into the profile's function-code list.
        /// </summary>
        private bool _suppressCheckEvents;
        /// <summary>
        /// Set while the filter combo box is being rebuilt, so each item change does not re-filter
        /// the grid; ApplyRegisterFilter runs once after the rebuild instead.
        /// </summary>
        private bool _suppressFilterEvents;
        /// <summary>
        /// Makes the save and history prompt run only once, whether the Close button or OnClosed
        /// gets there first.
        /// </summary>
        private bool _saveHandled;

        /// <summary>
        /// The controls must exist before the sync and refresh calls at the end, which is why
        /// InitializeComponent comes first.
        /// </summary>
        public ProfileEditorWindow(MainViewModel vm)
        {
            _vm = vm;
            InitializeComponent();
            DataContext = _vm;
            // Fires on any property change of the view model, but reacts only to a CurrentProfile
            // switch, reloading the check boxes and the function-code choices for the new profile.
            PropertyChangedEventHandler profileSwitched = (s, e) =>
            {
                if (e.PropertyName != "CurrentProfile")
                    return;
                SyncFuncCodeCheckBoxes();
                RefreshFunctionCodeOptions();
                _vm.OnPropertyChanged("RegisterCountText");
            };
            _vm.PropertyChanged += profileSwitched;
            // Any add or remove in the hooked register collection refreshes the register count
            // text.
            NotifyCollectionChangedEventHandler registersChanged = (s2, e2) => _vm.OnPropertyChanged("RegisterCountText");
            // Captured by the hook and the Closed handler so both know which collection currently
            // carries registersChanged.
            ObservableCollection<RegisterDefinition> hookedRegisters = null;
            EventHandler hookRegisters = (s, e) =>
            {
                // Only the current profile's registers are hooked, so switching back and forth
                // does not pile up handlers.
                if (hookedRegisters != null)
                    hookedRegisters.CollectionChanged -= registersChanged;
                hookedRegisters = null;
                var p = _vm.CurrentProfile;
                if (p == null)
                    return;
                hookedRegisters = p.Registers;
                p.Registers.CollectionChanged += registersChanged;
            };
            _vm.CurrentProfileChanged += hookRegisters;
            // The profile shown at open is hooked the same way.
            hookRegisters(this, EventArgs.Empty);
            // The view model outlives this window, so its handlers are detached on close.
            Closed += (s, e) =>
            {
                _vm.PropertyChanged -= profileSwitched;
                _vm.CurrentProfileChanged -= hookRegisters;
                if (hookedRegisters != null)
                    hookedRegisters.CollectionChanged -= registersChanged;
            };
            // Initial fill for the profile shown at open; the handlers above cover only later
            // switches.
            SyncFuncCodeCheckBoxes();
            RefreshFunctionCodeOptions();
            _vm.OnPropertyChanged("RegisterCountText");
            // Baseline for the history-change check made at save or close.
            TakeProfileSnapshots();
        }

        /// <summary>
        /// Rebuilds every function-code choice from the current profile. Example: supported codes
        /// 0x06, 0x03, 0x03, 0x10 give 0x03, 0x06 for the predefined column and just 0x03 for the
        /// register, poll and filter lists.
        /// </summary>
        private void RefreshFunctionCodeOptions()
        {
            var profile = _vm.CurrentProfile;
            var supported = (profile == null)
                ? new List<byte>()
                : profile.SupportedFunctionCodes.Where(c => c == 0x03 || c == 0x04 || c == 0x06).Distinct().OrderBy(c => c).ToList();
            // Registers and polling only read, so only 0x03 and 0x04 are offered there.
            var readCodes = supported.Where(c => c == 0x03 || c == 0x04).ToList();
            RegisterFuncCodeColumn.ItemsSource = readCodes;
            PollFuncCodeColumn.ItemsSource = readCodes;
            PredefinedFuncCodeColumn.ItemsSource = supported;

            // Read before Items.Clear, which drops the selection, so the same code can be selected
            // again afterwards.
            byte current = SelectedRegisterFunctionCode();
            _suppressFilterEvents = true;
            try
            {
                RegisterFuncCodeFilter.Items.Clear();
                foreach (var fc in readCodes)
                    RegisterFuncCodeFilter.Items.Add(new ComboBoxItem { Content = "0x" + fc.ToString("X2"), Tag = fc.ToString() });
                int idx = readCodes.IndexOf(current);
                // Keeps the earlier code if it is still offered, otherwise the first one; with no
                // read codes the index is -1, the selected code becomes 0 and the grid shows all
                // registers.
                RegisterFuncCodeFilter.SelectedIndex = idx >= 0 ? idx : (readCodes.Count > 0 ? 0 : -1);
            }
            finally { _suppressFilterEvents = false; }
            ApplyRegisterFilter();
        }

        /// <summary>
        /// Picks the first usable code in the profile's own order. With codes 0x06, 0x04 it returns
        /// 0x04 for a read-only poll command and 0x06 for a predefined command; with none usable it
        /// falls back to 0x03.
        /// </summary>
        private byte DefaultCommandFunctionCode(bool readOnly)
        {
            var profile = _vm.CurrentProfile;
            if (profile != null)
            {
                foreach (var fc in profile.SupportedFunctionCodes)
                {
                    if (fc == 0x03 || fc == 0x04)
                        return fc;
                    if (!readOnly && fc == 0x06)
                        return fc;
                }
            }
            return 0x03;
        }

        /// <summary>
        /// Filters the register grid to the selected function code. The filter goes on the
        /// collection's default view, which every binding to that view shares.
        /// </summary>
        private void ApplyRegisterFilter()
        {
            var profile = _vm.CurrentProfile;
            if (profile == null)
                return;
            byte fc = SelectedRegisterFunctionCode();
            var view = CollectionViewSource.GetDefaultView(profile.Registers);
            // Setting Filter throws while a row is still in edit, so the pending edit is committed.
            RegisterGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Code 0 means nothing is selected in the filter, so every register is shown.
            if (fc == 0)
            {
                view.Filter = null;
                view.Refresh();
                return;
            }
            view.Filter = o => o is RegisterDefinition r && r.FunctionCode == fc;
            view.Refresh();
        }

        private void RegisterFuncCodeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents)
                return;
            ApplyRegisterFilter();
        }

        /// <summary>
        /// Boxes 0x03 and 0x06 are always set checked here; only 0x04 reflects the profile.
        /// </summary>
        private void SyncFuncCodeCheckBoxes()
        {
            _suppressCheckEvents = true;
            try
            {
                var profile = _vm.CurrentProfile;
                CheckBox03.IsChecked = true;
                CheckBox04.IsChecked = profile != null && profile.SupportedFunctionCodes.Contains(0x04);
                CheckBox06.IsChecked = true;
            }
            finally
            {
                _suppressCheckEvents = false;
            }
        }

        private void FuncCode04_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckEvents || _vm.CurrentProfile == null)
                return;
            // Only 0x04 is toggled through this handler.
            ToggleFuncCode(4, (CheckBox)sender);
        }

        /// <summary>
        /// Adds the code when checked (skipping a duplicate) and removes it when cleared, then
        /// rebuilds the choices so columns and filter match the new list.
        /// </summary>
        private void ToggleFuncCode(byte fc, CheckBox cb)
        {
            var codes = _vm.CurrentProfile.SupportedFunctionCodes;
            if (cb.IsChecked == true)
            {
                if (!codes.Contains(fc))
                    codes.Add(fc);
            }
            else
            {
                codes.Remove(fc);
            }
            RefreshFunctionCodeOptions();
        }

        private void AddRegister_Click(object sender, RoutedEventArgs e)
        {
            // A new register takes the code shown in the filter, so it stays visible under the
            // active filter; 0 is passed when nothing is selected.
            _vm.ExecuteAddRegister(SelectedRegisterFunctionCode());
        }

        /// <summary>
        /// Returns 0 when there is no selection or the tag does not parse as a byte.
        /// </summary>
        private byte SelectedRegisterFunctionCode()
        {
            var item = RegisterFuncCodeFilter?.SelectedItem as ComboBoxItem;
            if (item?.Tag == null)
                return 0;
            byte fc;
            return byte.TryParse(item.Tag.ToString(), out fc) ? fc : (byte)0;
        }

        /// <summary>
        /// Removes the selected register, or the last one when nothing is selected.
        /// </summary>
        private void RemoveRegister_Click(object sender, RoutedEventArgs e)
        {
            var collection = _vm.CurrentProfile == null ? null : _vm.CurrentProfile.Registers;
            if (collection == null || collection.Count == 0)
                return;
            var selected = RegisterGrid.SelectedItem as RegisterDefinition;
            if (selected != null)
            {
                collection.Remove(selected);
                return;
            }
            var lastReg = collection[collection.Count - 1];
            collection.Remove(lastReg);
        }

        private void AddMapping_Click(object sender, RoutedEventArgs e)
        {
            var reg = RegisterGrid.SelectedItem as RegisterDefinition;
            if (reg == null)
            {
                MessageBox.Show(this, "Please select a row in the register list first", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The next raw value is one past the highest so far, or 0 for the first mapping;
            // mappings 0, 1, 5 give 6.
            int nextValue = reg.ValueMappings.Count == 0 ? 0 : reg.ValueMappings.Max(m => m.RawValue) + 1;
            reg.ValueMappings.Add(new ValueMapping { RawValue = nextValue, Text = "" });
        }

        private void RemoveMapping_Click(object sender, RoutedEventArgs e)
        {
            var reg = RegisterGrid.SelectedItem as RegisterDefinition;
            if (reg == null)
                return;
            var mapping = MappingGrid.SelectedItem as ValueMapping;
            if (mapping != null)
            {
                reg.ValueMappings.Remove(mapping);
                return;
            }
            if (reg.ValueMappings.Count > 0)
                reg.ValueMappings.RemoveAt(reg.ValueMappings.Count - 1);
        }

        private void AddBitField_Click(object sender, RoutedEventArgs e)
        {
            var reg = RegisterGrid.SelectedItem as RegisterDefinition;
            if (reg == null)
            {
                MessageBox.Show(this, "Please select a row in the register list first", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (reg.BitFields == null)
                reg.BitFields = new System.Collections.ObjectModel.ObservableCollection<BitFieldDefinition>();
            // Adding a bit field switches the register to bit-field mode.
            reg.ValueMode = ValueMode.BitField;

            // A length of 2 registers gives 32 bits; any other length is treated as 16.
            int totalBits = reg.Length == 2 ? 32 : 16;
            int nextStart = 0;
            // Walks fields by start bit, jumping past each field that covers the current
            // candidate. Fields at 0 (1 bit), 1 (2 bits) and 5 (1 bit) move the start 0 to 1 to 3;
            // the field at 5 does not cover 3, so the new field starts at bit 3.
            foreach (var bf in reg.BitFields.OrderBy(b => b.StartBit))
            {
                if (nextStart >= bf.StartBit && nextStart < bf.StartBit + bf.BitCount)
                    nextStart = bf.StartBit + bf.BitCount;
            }
            // Reached when the run of fields from bit 0 fills the whole register.
            if (nextStart >= totalBits)
            {
                MessageBox.Show(this, string.Format("Register total bit limit reached ({0} bits); cannot add more bit fields", totalBits), "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            reg.BitFields.Add(new BitFieldDefinition
            {
                DisplayName = "Bit Field " + (reg.BitFields.Count + 1),
                StartBit = nextStart,
                BitCount = 1
            });
        }

        /// <summary>
        /// Removes the selected bit field, or the last one when none is selected.
        /// </summary>
        private void RemoveBitField_Click(object sender, RoutedEventArgs e)
        {
            var reg = RegisterGrid.SelectedItem as RegisterDefinition;
            if (reg == null || reg.BitFields == null)
                return;
            var bf = BitFieldGrid.SelectedItem as BitFieldDefinition;
            if (bf != null)
            {
                reg.BitFields.Remove(bf);
                return;
            }
            if (reg.BitFields.Count > 0)
                reg.BitFields.RemoveAt(reg.BitFields.Count - 1);
        }

        private void AddBitFieldMapping_Click(object sender, RoutedEventArgs e)
        {
            var bf = BitFieldGrid.SelectedItem as BitFieldDefinition;
            if (bf == null)
            {
                MessageBox.Show(this, "Please select a row in the bit field list first", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (bf.Mappings == null)
                bf.Mappings = new System.Collections.ObjectModel.ObservableCollection<ValueMapping>();
            // Same numbering as register mappings: one past the highest raw value, or 0.
            int nextValue = bf.Mappings.Count == 0 ? 0 : bf.Mappings.Max(m => m.RawValue) + 1;
            bf.Mappings.Add(new ValueMapping { RawValue = nextValue, Text = "" });
        }

        private void RemoveBitFieldMapping_Click(object sender, RoutedEventArgs e)
        {
            var bf = BitFieldGrid.SelectedItem as BitFieldDefinition;
            if (bf == null || bf.Mappings == null)
                return;
            var m = BitFieldMappingGrid.SelectedItem as ValueMapping;
            if (m != null)
            {
                bf.Mappings.Remove(m);
                return;
            }
            if (bf.Mappings.Count > 0)
                bf.Mappings.RemoveAt(bf.Mappings.Count - 1);
        }

        private void AddPollCommand_Click(object sender, RoutedEventArgs e)
        {
            var profile = _vm.CurrentProfile;
            if (profile == null)
                return;
            // The cap comes from PollingEngine.MaxCommandsPerSlave.
            if (profile.PollCommands.Count >= PollingEngine.MaxCommandsPerSlave)
            {
                MessageBox.Show(this, string.Format("Polling commands maximum {0}", PollingEngine.MaxCommandsPerSlave), "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            profile.PollCommands.Add(new CommandDefinition
            {
                Name = "Command " + (profile.PollCommands.Count + 1),
                FunctionCode = DefaultCommandFunctionCode(true),
                StartAddress = 0,
                RegisterCount = 1
            });
            // Lets the view model react to the changed command list.
            _vm.NotifyProfileStructureChanged();
        }

        private void RemovePollCommand_Click(object sender, RoutedEventArgs e)
        {
            var profile = _vm.CurrentProfile;
            if (profile == null || profile.PollCommands.Count == 0)
                return;
            var selected = PollCommandGrid.SelectedItem as CommandDefinition;
            // With no selection the last command is removed.
            profile.PollCommands.Remove(selected ?? profile.PollCommands[profile.PollCommands.Count - 1]);
            _vm.NotifyProfileStructureChanged();
        }

        private void AddPredefinedCommand_Click(object sender, RoutedEventArgs e)
        {
            var profile = _vm.CurrentProfile;
            if (profile == null)
                return;
            // Predefined commands may also write, so 0x06 is allowed as the default code here.
            profile.PredefinedCommands.Add(new CommandDefinition
            {
                Name = "Command " + (profile.PredefinedCommands.Count + 1),
                FunctionCode = DefaultCommandFunctionCode(false),
                StartAddress = 0,
                RegisterCount = 1
            });
            _vm.NotifyProfileStructureChanged();
        }

        private void RemovePredefinedCommand_Click(object sender, RoutedEventArgs e)
        {
            var profile = _vm.CurrentProfile;
            if (profile == null || profile.PredefinedCommands.Count == 0)
                return;
            var selected = PredefinedCommandGrid.SelectedItem as CommandDefinition;
            profile.PredefinedCommands.Remove(selected ?? profile.PredefinedCommands[profile.PredefinedCommands.Count - 1]);
            _vm.NotifyProfileStructureChanged();
        }

        private void MovePollCommandUp_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedCommand(PollCommandGrid, _vm.CurrentProfile, -1);
        }

        private void MovePollCommandDown_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedCommand(PollCommandGrid, _vm.CurrentProfile, 1);
        }

        /// <summary>
        /// Works on PollCommands whatever grid is passed. The move is skipped when it would leave
        /// the list, for example moving the first command up.
        /// </summary>
        private void MoveSelectedCommand(DataGrid grid, DeviceProfile profile, int delta)
        {
            if (profile == null)
                return;
            var selected = grid.SelectedItem as CommandDefinition;
            if (selected == null)
                return;
            var collection = profile.PollCommands;
            int idx = collection.IndexOf(selected);
            int target = idx + delta;
            if (idx < 0 || target < 0 || target >= collection.Count)
                return;
            collection.Move(idx, target);
            // Reselects the moved item so repeated clicks keep moving the same command.
            grid.SelectedItem = selected;
            _vm.NotifyProfileStructureChanged();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Pending cell edits are committed first so the saved profiles include them.
            CommitGridEdits();
            _vm.SaveProfiles();
            HandleModifiedProfilesHistory();
            // The path shown is built from the application base directory and the file name here.
            MessageBox.Show(this, "Device type config saved to:\n" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-types.json"), "Save Successful", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Reload will discard unsaved changes; confirm?", "Reload", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                // After a reload the view is resynced and the snapshots retaken, so the reloaded
                // state becomes the new baseline.
                _vm.ReloadProfiles();
                SyncFuncCodeCheckBoxes();
                RefreshFunctionCodeOptions();
                TakeProfileSnapshots();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting the flag stops OnClosed from saving and prompting a second time.
            if (!_saveHandled)
            {
                CommitGridEdits();
                _vm.SaveProfiles();
                HandleModifiedProfilesHistory();
                _saveHandled = true;
            }
            DialogResult = true;
            Close();
        }

        private void AddBitSegment_Click(object sender, RoutedEventArgs e)
        {
            var cmd = PredefinedCommandGrid.SelectedItem as CommandDefinition;
            if (cmd == null)
            {
                MessageBox.Show(this, "Please select a row in the predefined command list first", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (cmd.BitFieldSegments == null)
                cmd.BitFieldSegments = new System.Collections.ObjectModel.ObservableCollection<BitFieldSegment>();

            // A RegisterCount of 2 gives a 32-bit value; any other count is treated as 16 bits.
            int wordBits = cmd.RegisterCount == 2 ? 32 : 16;
            int nextStart = 0;
            // Same gap search as AddBitField_Click: the segment starts just after the contiguous
            // run of segments from bit 0.
            foreach (var seg in cmd.BitFieldSegments.OrderBy(s => s.StartBit))
            {
                if (nextStart >= seg.StartBit && nextStart < seg.StartBit + seg.BitCount)
                    nextStart = seg.StartBit + seg.BitCount;
            }
            if (nextStart >= wordBits)
            {
                MessageBox.Show(this, string.Format("Register total bit limit reached ({0} bits); cannot add more bit field segments", wordBits), "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each new segment comes with one option whose value is 0.
            cmd.BitFieldSegments.Add(new BitFieldSegment
            {
                Name = "Segment " + (cmd.BitFieldSegments.Count + 1),
                StartBit = nextStart,
                BitCount = 1,
                Options = new System.Collections.ObjectModel.ObservableCollection<BitOption>
                {
                    new BitOption(0, "Option 0")
                }
            });
        }

        /// <summary>
        /// Removes the selected segment, or the last one when none is selected.
        /// </summary>
        private void RemoveBitSegment_Click(object sender, RoutedEventArgs e)
        {
            var cmd = PredefinedCommandGrid.SelectedItem as CommandDefinition;
            if (cmd == null || cmd.BitFieldSegments == null)
                return;
            var seg = BitSegmentGrid.SelectedItem as BitFieldSegment;
            if (seg != null)
            {
                cmd.BitFieldSegments.Remove(seg);
                return;
            }
            if (cmd.BitFieldSegments.Count > 0)
                cmd.BitFieldSegments.RemoveAt(cmd.BitFieldSegments.Count - 1);
        }

        private void AddBitOption_Click(object sender, RoutedEventArgs e)
        {
            var seg = BitSegmentGrid.SelectedItem as BitFieldSegment;
            if (seg == null)
            {
                MessageBox.Show(this, "Please select a segment in the upper bit field segment list first", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (seg.Options == null)
                seg.Options = new System.Collections.ObjectModel.ObservableCollection<BitOption>();
            // One past the highest option value, or 0 when there are none.
            int nextValue = seg.Options.Count == 0 ? 0 : seg.Options.Max(o => o.FieldValue) + 1;
            // The largest value the segment can hold, with the bit count clamped to 1..16; 3 bits
            // give 7, and 20 bits are treated as 16, giving 65535.
            int maxValue = (1 << System.Math.Max(1, System.Math.Min(16, seg.BitCount))) - 1;
            // Once the range is used up, further options all take the maximum value.
            if (nextValue > maxValue)
                nextValue = maxValue;
            seg.Options.Add(new BitOption(nextValue, "Option " + nextValue));
        }

        private void RemoveBitOption_Click(object sender, RoutedEventArgs e)
        {
            var seg = BitSegmentGrid.SelectedItem as BitFieldSegment;
            if (seg == null || seg.Options == null || seg.Options.Count == 0)
                return;
            var opt = BitOptionGrid.SelectedItem as BitOption;
            if (opt != null)
            {
                seg.Options.Remove(opt);
                return;
            }
            seg.Options.RemoveAt(seg.Options.Count - 1);
        }

        /// <summary>
        /// Covers closing by the title bar as well as by button. base.OnClosed raises Closed, so
        /// the view-model handlers are detached only after this save has run.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (!_saveHandled)
            {
                CommitGridEdits();
                _vm.SaveProfiles();
                HandleModifiedProfilesHistory();
                _saveHandled = true;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// A DataGrid writes a cell only when its edit is committed, which losing focus does not do.
        /// </summary>
        private void CommitGridEdits()
        {
            // Every editable grid in the window is committed, including ones the user may not be
            // looking at.
            foreach (var grid in new[] { RegisterGrid, MappingGrid, BitFieldGrid, BitFieldMappingGrid, PollCommandGrid, PredefinedCommandGrid, BitSegmentGrid, BitOptionGrid })
                grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Maps ProfileId to the history signature recorded at the last baseline; profiles with no
        /// ProfileId are not tracked.
        /// </summary>
        private readonly Dictionary<string, string> _profileSnapshots = new Dictionary<string, string>();

        private void TakeProfileSnapshots()
        {
            _profileSnapshots.Clear();
            if (_vm.Profiles == null)
                return;
            foreach (var p in _vm.Profiles)
            {
                if (p != null && !string.IsNullOrEmpty(p.ProfileId))
                    _profileSnapshots[p.ProfileId] = BuildSaveHistorySignature(p);
            }
        }

        /// <summary>
        /// Builds an order-independent text of the registers that save history. A register with
        /// code 0x03, address 100 and name "Temp" gives "0x03:100|Temp"; entries are sorted
        /// ordinally and joined with ";". A profile with no such registers gives an empty string.
        /// </summary>
        private static string BuildSaveHistorySignature(DeviceProfile profile)
        {
            if (profile == null || profile.Registers == null)
                return string.Empty;

            var saved = profile.Registers.Where(r => r != null && r.SaveHistory)
                .Select(r => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "0x{0:X2}:{1}|{2}", r.FunctionCode, r.Address, r.DisplayName ?? string.Empty))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            return string.Join(";", saved);
        }

        /// <summary>
        /// A profile counts as modified when its signature differs from the snapshot or when it has
        /// no snapshot, as with a profile added since the baseline. Snapshot IDs missing from the
        /// current profiles are reported as deleted profiles.
        /// </summary>
        private List<string> GetModifiedProfileIds()
        {
            var modified = new List<string>();
            var currentIds = new HashSet<string>();

            if (_vm.Profiles != null)
            {
                foreach (var p in _vm.Profiles)
                {
                    if (p == null || string.IsNullOrEmpty(p.ProfileId)) continue;
                    currentIds.Add(p.ProfileId);
                    string sig = BuildSaveHistorySignature(p);
                    string oldSig;
                    if (!_profileSnapshots.TryGetValue(p.ProfileId, out oldSig) || oldSig != sig)
                    {
                        modified.Add(p.ProfileId);
                    }
                }
            }

            foreach (var oldId in _profileSnapshots.Keys)
            {
                if (!currentIds.Contains(oldId))
                {
                    modified.Add(oldId);
                }
            }
            return modified;
        }

        private void HandleModifiedProfilesHistory()
        {
            try
            {
                var modifiedIds = GetModifiedProfileIds();
                if (modifiedIds.Count == 0)
                {
                    // Nothing changed, but the baseline is still refreshed.
                    TakeProfileSnapshots();
                    return;
                }

                var names = new List<string>();
                foreach (var id in modifiedIds)
                {
                    var p = _vm.Profiles.FirstOrDefault(x => x.ProfileId == id);
                    // A deleted profile is named by its ID, since no profile object remains.
                    names.Add(p != null ? p.ProfileName : "(Deleted) " + id);
                }

                string msg = "The following device types have modified history-saving register configurations:\n- "
                    + string.Join("\n- ", names)
                    + "\n\nAfter modification, history column structure may not match old data.\nClear all history for these types?";

                if (MessageBox.Show(this, msg, "Clear History", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    foreach (var id in modifiedIds)
                    {
                        // Clears stored history for this profile ID only.
                        _vm.History.Clear(null, null, null, id);
                        var p = _vm.Profiles.FirstOrDefault(x => x.ProfileId == id);
                        string pName = p != null ? p.ProfileName : id;
                        _vm.Log("SYS", "Device type definition changed; cleared history for type [" + pName + "]");
                    }
                }
                // The baseline is retaken whether the user agreed or not, so the same change is
                // not raised again at the next save.
                TakeProfileSnapshots();
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, so a failed cleanup does not stop the save
                // or close that called it.
                _vm.Log("ERR", "Failed to process type change history cleanup: " + ex.Message);
            }
        }
    }
}
