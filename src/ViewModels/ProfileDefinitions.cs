/*
 * Defines the serializable parts of a device profile: registers with data type, scaling and
 * enumeration text; bit fields sliced out of register values; user-triggered commands with several
 * write modes; the binding of a slave address to a profile; and a key for cached register values.
 * Most classes implement INotifyPropertyChanged and clamp or coerce values in their setters.
 * Several setters also announce derived properties such as DisplayText or WriteSummary, so bound
 * text refreshes with its inputs. RegisterDefinition turns raw 16-bit words into physical values,
 * and BitFieldDefinition turns extracted field values into display text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    // --- Value to text table ---
    [DataContract]
    public class ValueMapping : INotifyPropertyChanged
    {
        /// <summary>
        /// Raw integer this entry matches. Register and bit-field lookups both take the first entry
        /// whose RawValue equals the value sought, so a later entry with the same value is never
        /// reached.
        /// </summary>
        private int _rawValue;
        private string _text = "";

        [DataMember]
        public int RawValue
        {
            get { return _rawValue; }
            set { SetProperty(ref _rawValue, value, "RawValue"); }
        }

        [DataMember]
        public string Text
        {
            get { return _text; }
            set { SetProperty(ref _text, value ?? "", "Text"); }
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            // Raises PropertyChanged only when the new value differs under the type's default
            // equality.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    // --- Register bit field definition ---
    [DataContract]
    public class BitFieldDefinition : INotifyPropertyChanged
    {
        /// <summary>
        /// A new bit field covers one bit starting at bit 0, scaled by 1, with no mappings.
        /// </summary>
        private string _displayName = "Bit Field";
        private int _startBit;
        private int _bitCount = 1;
        /// <summary>
        /// Applied by FormatValue only when no mapping with non-empty text matches the field value.
        /// </summary>
        private double _scaleFactor = 1.0;
        private ObservableCollection<ValueMapping> _mappings = new ObservableCollection<ValueMapping>();

        [DataMember]
        public string DisplayName
        {
            get { return _displayName; }
            set { SetProperty(ref _displayName, value ?? "", "DisplayName"); }
        }

        [DataMember]
        public int StartBit
        {
            get { return _startBit; }
            // The stored start bit is kept within 0..31, so -3 becomes 0 and 40 becomes 31.
            set { SetProperty(ref _startBit, Math.Max(0, Math.Min(31, value)), "StartBit"); }
        }

        [DataMember]
        public int BitCount
        {
            get { return _bitCount; }
            // The stored bit count is kept within 1..32: 0 becomes 1 and 40 becomes 32.
            set { SetProperty(ref _bitCount, Math.Max(1, Math.Min(32, value)), "BitCount"); }
        }

        [DataMember]
        public double ScaleFactor
        {
            get { return _scaleFactor; }
            set { SetProperty(ref _scaleFactor, value, "ScaleFactor"); }
        }

        [DataMember]
        public ObservableCollection<ValueMapping> Mappings
        {
            get { return _mappings; }
            // A null mapping table is replaced by an empty one, so lookups find nothing instead of
            // failing.
            set { _mappings = value ?? new ObservableCollection<ValueMapping>(); }
        }

        // Extract bits and perform right shift, ensure only use lower bits defined by BitCount
        public int Extract(ushort raw)
        {
            // For a 16-bit word the field is clamped further, to 1..16 bits starting at bit 0..15,
            // then shifted down and masked. For example, raw 0xABCD with StartBit 4 and BitCount 4
            // gives (0xABCD >> 4) & 0xF = 0xC = 12. A field reaching past bit 15 gets zero high
            // bits from the shift.
            int bits = Math.Max(1, Math.Min(16, _bitCount));
            int mask = (1 << bits) - 1;
            int sb = Math.Max(0, Math.Min(15, _startBit));
            return (raw >> sb) & mask;
        }

        public int Extract(uint raw)
        {
            int bits = Math.Max(1, Math.Min(32, _bitCount));
            // A 32-bit count needs the explicit all-ones mask. C# masks a uint shift count to five
            // bits, so 1u << 32 would be 1 and the mask would come out as 0.
            uint mask = bits >= 32 ? 0xFFFFFFFFu : (1u << bits) - 1u;
            int sb = Math.Max(0, Math.Min(31, _startBit));
            // Example: raw 0x00012345 with StartBit 16 and BitCount 16 gives (0x00012345 >> 16) &
            // 0xFFFF = 1.
            return (int)((raw >> sb) & mask);
        }

        // Convert from bit field value to text: priority use enum table, otherwise use multiplication factor and number display
        public bool TryGetMappedText(int fieldValue, out string text)
        {
            text = null;
            // Returns true for the first mapping whose RawValue equals the field value. The text
            // it returns may be empty even when the result is true.
            if (_mappings == null) return false;
            foreach (var m in _mappings)
            {
                if (m.RawValue == fieldValue)
                {
                    text = m.Text;
                    return true;
                }
            }
            return false;
        }

        public string FormatValue(int fieldValue)
        {
            string mapped;
            // A mapping whose text is empty falls through to numeric formatting.
            if (TryGetMappedText(fieldValue, out mapped) && !string.IsNullOrEmpty(mapped)) return mapped;
            // A scaled value within 1e-9 of a whole number prints as an integer, so field 20 with
            // factor 0.5 gives "10". Otherwise up to three decimals are shown: field 5 with factor
            // 0.1 gives "0.5", and field 1 with factor 1/3 gives "0.333".
            double scaled = fieldValue * _scaleFactor;
            if (Math.Abs(scaled - Math.Round(scaled)) < 1e-9)
                return ((long)Math.Round(scaled)).ToString(CultureInfo.InvariantCulture);
            return scaled.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Custom command: Single option (fixed write value).</summary>
    [DataContract]
    public class BitOption
    {
        /// <summary>
        /// Field value the option stands for; DisplayText is the label shown for it.
        /// </summary>
        [DataMember]
        public int FieldValue { get; set; }

        [DataMember]
        public string DisplayText { get; set; }

        public BitOption() {}
        /// <summary>
        /// A null label is stored as an empty string, while the parameterless constructor leaves
        /// DisplayText null.
        /// </summary>
        public BitOption(int value, string text) { FieldValue = value; DisplayText = text ?? ""; }
    }

    /// <summary>Custom command: Multi-selector segment (each segment corresponds to a high bit range).</summary>
    [DataContract]
    public class BitFieldSegment
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public int StartBit { get; set; }
        [DataMember] public int BitCount { get; set; }
        [DataMember] public ObservableCollection<BitOption> Options { get; set; }

        /// <summary>
        /// Starts with an empty name and option list so a new segment can be bound at once.
        /// StartBit and BitCount are stored unclamped, unlike in BitFieldDefinition.
        /// </summary>
        public BitFieldSegment() { Name = ""; Options = new ObservableCollection<BitOption>(); }
    }

    // --- Custom command definition (independent of register table, manually triggered in UI) ---
    [DataContract]
    public class CommandDefinition : INotifyPropertyChanged
    {
        private string _name = "Command";
        private byte _functionCode = 0x03;
        private ushort _startAddress;
        private ushort _registerCount = 1;
        /// <summary>
        /// New commands default to reading one register at address 0 with 0x03 and to the
        /// fixed-value write mode.
        /// </summary>
        private WriteDataMode _writeMode = WriteDataMode.FixedValue;
        private ushort _fixedValue;
        /// <summary>
        /// Left null until first read; the BitFieldSegments getter creates it on demand.
        /// </summary>
        private ObservableCollection<BitFieldSegment> _bitFieldSegments;
        private int _userInputMin;
        /// <summary>
        /// The default user-input range spans the full unsigned 16-bit range, 0 to 65535.
        /// </summary>
        private int _userInputMax = 65535;
        private SpecialCommandType _specialType;

        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                // Name appears in DisplayText, so both are announced. A null name is stored as an
                // empty string.
                if (_name == value) return;
                _name = value ?? "";
                OnPropertyChanged("Name");
                OnPropertyChanged("DisplayText");
            }
        }

        // UI displays only 0x03(Holding),0x04(Input),0x06(Write Single)
        [DataMember]
        public byte FunctionCode
        {
            get { return _functionCode; }
            set
            {
                // A Modify Slave Address command is locked to 0x06 whatever value is assigned.
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = 0x06;
                if (_functionCode == value) return;
                _functionCode = value;
                OnPropertyChanged("FunctionCode");
                OnPropertyChanged("DisplayText");
                // Switching to 0x06 forces RegisterCount to 1 through its own setter, which raises
                // that property's notifications too.
                if (_functionCode == 0x06) RegisterCount = 1;
            }
        }

        [DataMember]
        public ushort StartAddress
        {
            get { return _startAddress; }
            set
            {
                if (_startAddress == value) return;
                _startAddress = value;
                OnPropertyChanged("StartAddress");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public ushort RegisterCount
        {
            get { return _registerCount; }
            set
            {
                if (_functionCode == 0x06) value = 1;  // 写单寄存器强制 1
                if (_registerCount == value) return;
                _registerCount = value;
                OnPropertyChanged("RegisterCount");
                OnPropertyChanged("DisplayText");
            }
        }

        // Command drop-down list display: Name (Func @Address ×Count) [→Write Value]
        public string DisplayText
        {
            get
            {
                // Built from the fields. For example, "Read" with 0x03, address 0x10 and count 2
                // gives "Read (0x03 @0x0010 ×2)". A 0x06 command appends its write summary, as in
                // "Set (0x06 @0x0001 ×1 → Fixed 0x1F)". A Modify Slave Address command adds its
                // tag before the closing parenthesis.
                string baseText = string.Format("{0} (0x{1:X2} @0x{2:X4} ×{3}", _name, _functionCode, _startAddress, _registerCount);
                string s = _functionCode == 0x06 ? (baseText + " → " + WriteSummary) : baseText;
                if (_specialType == SpecialCommandType.ModifySlaveAddress) s += " [Modify Slave Address]";
                return s + ")";
            }
        }

        [DataMember]
        public WriteDataMode WriteMode
        {
            get { return _writeMode; }
            set
            {
                // Modify Slave Address commands always take a user-entered value, so any other
                // mode assigned is overridden.
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = WriteDataMode.UserInput;
                if (_writeMode == value) return;
                _writeMode = value;
                OnPropertyChanged("WriteMode");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public ObservableCollection<BitFieldSegment> BitFieldSegments
        {
            // Created lazily, so after a null assignment the next read returns an empty
            // collection. This also lets WriteSummary count segments without a null check.
            get { if (_bitFieldSegments == null) _bitFieldSegments = new ObservableCollection<BitFieldSegment>(); return _bitFieldSegments; }
            set
            {
                // Reference equality: assigning the same instance again raises nothing, and
                // changes made inside the collection are not announced here.
                if (object.Equals(_bitFieldSegments, value)) return;
                _bitFieldSegments = value;
                OnPropertyChanged("BitFieldSegments");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public ushort FixedValue
        {
            get { return _fixedValue; }
            set
            {
                if (_fixedValue == value) return;
                _fixedValue = value;
                OnPropertyChanged("FixedValue");
                OnPropertyChanged("FixedValueText");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        /// <summary>Fixed write value text (hexadecimal with 0x prefix or direct decimal), used for DataGrid binding; invalid input ignored.</summary>
        public string FixedValueText
        {
            // Always shown as uppercase hex with a 0x prefix, so 31 reads back as "0x1F".
            get { return "0x" + _fixedValue.ToString("X"); }
            set
            {
                // Blank, unparsable or out-of-range text leaves FixedValue unchanged. "0x1F" and
                // "31" both store 31, while "0x10000" and "70000" are ignored.
                string s = (value ?? "").Trim();
                if (s.Length == 0) return;
                ushort v;
                bool ok;
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || s.StartsWith("0X", StringComparison.Ordinal))
                {
                    int iv;
                    ok = int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out iv) && iv >= 0 && iv <= 65535;
                    v = ok ? (ushort)iv : (ushort)0;
                }
                else ok = ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
                if (!ok) return;
                // Going through FixedValue raises its notifications, including the one for
                // FixedValueText itself.
                FixedValue = v;
            }
        }

        [DataMember]
        public int UserInputMin
        {
            get { return _userInputMin; }
            set
            {
                // Modify Slave Address pins the minimum to 1.
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = 1;
                if (_userInputMin == value) return;
                _userInputMin = value;
                OnPropertyChanged("UserInputMin");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public int UserInputMax
        {
            get { return _userInputMax; }
            set
            {
                // For Modify Slave Address the maximum is pinned to 255, which with the minimum
                // gives the slave address range 1..255. In every case the stored maximum is raised
                // to at least the current minimum, so with a minimum of 10 an assignment of 5
                // stores 10.
                if (_specialType == SpecialCommandType.ModifySlaveAddress) value = 255;
                int v = Math.Max(value, _userInputMin);
                if (_userInputMax == v) return;
                _userInputMax = v;
                OnPropertyChanged("UserInputMax");
                OnPropertyChanged("WriteSummary");
                OnPropertyChanged("DisplayText");
            }
        }

        [DataMember]
        public SpecialCommandType SpecialType
        {
            get { return _specialType; }
            set
            {
                // The new type is stored before the dependent setters run, so their
                // ModifySlaveAddress checks see it and coerce the function code, write mode and
                // 1..255 range. Switching back to another type leaves those values as they are.
                if (_specialType == value) return;
                _specialType = value;
                OnPropertyChanged("SpecialType");
                OnPropertyChanged("DisplayText");
                OnPropertyChanged("IsModifySlaveAddress");
                // Setting to modify address type will lock parameters to be read-only
                if (value == SpecialCommandType.ModifySlaveAddress)
                {
                    if (_functionCode != 0x06) FunctionCode = 0x06;
                    if (_writeMode != WriteDataMode.UserInput) WriteMode = WriteDataMode.UserInput;
                    if (_userInputMin != 1) UserInputMin = 1;
                    if (_userInputMax != 255) UserInputMax = 255;
                }
            }
        }

        public bool IsModifySlaveAddress
        {
            // Derived from SpecialType, whose setter announces this name whenever the type
            // changes.
            get { return _specialType == SpecialCommandType.ModifySlaveAddress; }
        }

        public string WriteSummary
        {
            get
            {
                // Summary depends on the write mode. User input shows its range, as in "User Input
                // 1~255"; fixed value shows hex, as in "Fixed 0x1F". Any other mode reports how
                // many bit-field segments exist, or that there are none.
                if (_writeMode == WriteDataMode.UserInput)
                    return string.Format("User Input {0}~{1}", _userInputMin, _userInputMax);
                if (_writeMode == WriteDataMode.FixedValue)
                    return "Fixed 0x" + _fixedValue.ToString("X");
                if (BitFieldSegments.Count > 0)
                    return string.Format("Multi-seg Write ({0} seg, no cache)", BitFieldSegments.Count);
                return "No bit field segments";
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave it null at invocation.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    // --- Register definition ---
    [DataContract]
    public class RegisterDefinition : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults describe a one-word register read with 0x03 at address 0, scale factor 1,
        /// offset 0 and text display.
        /// </summary>
        private byte _functionCode = 0x03;
        private ushort _address;
        private string _displayName = "Register";
        private DataType _dataType;
        private ValueMode _valueMode;
        private double _scaleFactor = 1.0;
        private double _offset;
        private string _unit = "";
        private DisplayCategory _displayCategory = DisplayCategory.Text;
        private ObservableCollection<ValueMapping> _valueMappings = new ObservableCollection<ValueMapping>();
        private ObservableCollection<BitFieldDefinition> _bitFields = new ObservableCollection<BitFieldDefinition>();

        // Parameter area
        [DataMember]
        public byte FunctionCode
        {
            get { return _functionCode; }
            // Write single register (0x06) not available in selection, uniformly as Read Holding (0x03).
            set { SetProperty(ref _functionCode, value == 0x06 ? (byte)0x03 : value, "FunctionCode"); }
        }

        [DataMember]
        public ushort Address
        {
            get { return _address; }
            set { SetProperty(ref _address, value, "Address"); }
        }

        [DataMember]
        public string DisplayName
        {
            get { return _displayName; }
            set { SetProperty(ref _displayName, value ?? "", "DisplayName"); }
        }

        [DataMember]
        public DataType DataType
        {
            get { return _dataType; }
            set
            {
                if (_dataType == value) return;
                _dataType = value;
                OnPropertyChanged("DataType");
                // Length is derived from DataType, so it is announced as well.
                OnPropertyChanged("Length");
            }
        }

        [DataMember]
        public ValueMode ValueMode
        {
            get { return _valueMode; }
            set
            {
                if (_valueMode == value) return;
                _valueMode = value;
                OnPropertyChanged("ValueMode");
            }
        }

        [DataMember]
        public double ScaleFactor
        {
            get { return _scaleFactor; }
            set { SetProperty(ref _scaleFactor, value, "ScaleFactor"); }
        }

        [DataMember]
        public double Offset
        {
            get { return _offset; }
            set { SetProperty(ref _offset, value, "Offset"); }
        }

        [DataMember]
        public string Unit
        {
            get { return _unit; }
            set { SetProperty(ref _unit, value ?? "", "Unit"); }
        }

        [DataMember]
        public DisplayCategory DisplayCategory
        {
            get { return _displayCategory; }
            set { SetProperty(ref _displayCategory, value, "DisplayCategory"); }
        }

        /// <summary>
        /// Enumeration table used by TryGetMappedText. A null value is replaced by an empty
        /// collection.
        /// </summary>
        [DataMember]
        public ObservableCollection<ValueMapping> ValueMappings
        {
            get { return _valueMappings; }
            set { _valueMappings = value ?? new ObservableCollection<ValueMapping>(); }
        }

        [DataMember]
        public ObservableCollection<BitFieldDefinition> BitFields
        {
            get { return _bitFields; }
            // Bit-field breakdowns of this register's value; a null value becomes an empty
            // collection.
            set { _bitFields = value ?? new ObservableCollection<BitFieldDefinition>(); }
        }

        // Calculated property
        public int Length
        {
            // UInt32 and Float32 span two consecutive 16-bit registers; every other type uses one.
            get { return IsMultiRegister(_dataType) ? 2 : 1; }
        }

        /// <summary>
        /// Only the read codes 0x03 and 0x04 count as pollable. Since the FunctionCode setter turns
        /// 0x06 into 0x03, a 0x06 assignment still ends up pollable.
        /// </summary>
        public bool IsPollReadable { get { return _functionCode == 0x03 || _functionCode == 0x04; } }

        private bool _saveHistory;

        [DataMember]
        public bool SaveHistory
        {
            get { return _saveHistory; }
            set { SetProperty(ref _saveHistory, value, "SaveHistory"); }
        }

        public static bool IsMultiRegister(DataType type)
        {
            return type == DataType.UInt32 || type == DataType.Float32;
        }

        // Raw value conversion: take int numerical value based on data type; large value types end up combined by high+low.
        public double GetRawNumeric(ushort[] raw, int index)
        {
            // Reads starting at raw[index]; two-word types also read raw[index + 1], so the array
            // must hold at least index + Length words. Int16 reinterprets the word as signed, so
            // 0xFFFF gives -1. The default case returns the word unsigned.
            switch (_dataType)
            {
                case DataType.Int16:
                    return (short)raw[index];
                case DataType.UInt32:
                    // The high word comes first: words 0x0001 and 0x0002 give 0x00010002 = 65538.
                    // The shift happens in int, and the cast to uint restores values whose top bit
                    // is set.
                    return (uint)((raw[index] << 16) | raw[index + 1]);
                case DataType.Float32:
                    // Same high-then-low word order, then the 32 bits are reinterpreted as an IEEE
                    // 754 single. GetBytes and ToSingle use the same byte order, so the round trip
                    // keeps the bit pattern: words 0x3F80 and 0x0000 give 1.0.
                    return BitConverter.ToSingle(BitConverter.GetBytes((raw[index] << 16) | raw[index + 1]), 0);
                default:
                    return raw[index];
            }
        }

        // Physical value: raw × Factor + Offset
        public double Interpret(ushort[] raw, int index)
        {
            // Example: raw word 1234 as unsigned, with factor 0.1 and offset -10, gives 113.4.
            return GetRawNumeric(raw, index) * _scaleFactor + _offset;
        }

        // Enumeration text: normalize raw to integer by rounding
        public bool TryGetMappedText(double rawNumeric, out string text)
        {
            text = null;
            if (_valueMappings == null) return false;
            // Math.Round defaults to banker's rounding, so 2.6 maps to key 3 but 2.5 maps to 2 and
            // 3.5 to 4. The first mapping with that key wins.
            int key = (int)Math.Round(rawNumeric);
            foreach (var m in _valueMappings)
            {
                if (m.RawValue == key)
                {
                    text = m.Text;
                    return true;
                }
            }
            return false;
        }

        private void SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    // --- Slave address mapping ---
    [DataContract]
    public class SlaveBinding : INotifyPropertyChanged
    {
        /// <summary>
        /// Binds one slave address, 1 by default, to a profile by ID; the profile object itself is
        /// attached at runtime through Profile.
        /// </summary>
        private byte _slaveAddress = 1;
        private string _profileId;
        private DeviceProfile _profile;

        [DataMember]
        public byte SlaveAddress
        {
            get { return _slaveAddress; }
            // A new address also announces SlaveAddressText, the address as invariant decimal
            // text.
            set { SetProperty(ref _slaveAddress, value, "SlaveAddress", "SlaveAddressText"); }
        }

        [DataMember]
        public string ProfileId
        {
            get { return _profileId; }
            // ProfileId only stores the ID. ProfileName is announced too, but it still reads the
            // Profile object, which must be assigned separately.
            set { SetProperty(ref _profileId, value, "ProfileId", "ProfileName"); }
        }

        // Runtime reference, not serialized
        [IgnoreDataMember]
        public DeviceProfile Profile
        {
            get { return _profile; }
            set
            {
                // Detaches from the previous profile so it no longer raises ProfileName on this
                // binding; the same profile assigned again is detached too, so it is hooked once.
                if (_profile != null)
                    _profile.PropertyChanged -= Profile_PropertyChanged;
                _profile = value;
                if (_profile != null) _profile.PropertyChanged += Profile_PropertyChanged;
                // ProfileName is announced with Profile because it reads from the new object,
                // falling back to "(Unbound)" when it is null.
                OnPropertyChanged("Profile"); OnPropertyChanged("ProfileName");
            }
        }

        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the name change is forwarded, since ProfileName is the only property here
            // derived from the profile.
            if (e.PropertyName == "ProfileName") OnPropertyChanged("ProfileName");
        }

        public string SlaveAddressText { get { return _slaveAddress.ToString(CultureInfo.InvariantCulture); } }
        public string ProfileName { get { return _profile == null ? "(Unbound)" : _profile.ProfileName; } }

        private void SetProperty<T>(ref T field, T value, string propertyName, string extraPropertyName)
        {
            // When the value changed and a handler exists, raises the main name first and then the
            // extra one.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
                if (!string.IsNullOrEmpty(extraPropertyName)) handler(this, new PropertyChangedEventArgs(extraPropertyName));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    // Cache Query Bond Support (Slaves, Function Code, Address, Field Index)
    public struct RegisterKey : IEquatable<RegisterKey>
    {
        /// <summary>
        /// Immutable key. Equals compares all four fields, so the same register under a different
        /// slave, function code or segment index gives a distinct key.
        /// </summary>
        public readonly byte SlaveAddress;
        public readonly byte FunctionCode;
        public readonly ushort Address;
        // Multi-write command segment index (bit-field-range). 0 = Traditional whole write or constant single write.
        public readonly int FieldIndex;

        /// <summary>
        /// fieldIndex defaults to 0 for keys not tied to one segment of a multi-segment write.
        /// </summary>
        public RegisterKey(byte slaveAddress, byte functionCode, ushort address, int fieldIndex = 0)
        {
            SlaveAddress = slaveAddress; FunctionCode = functionCode; Address = address; FieldIndex = fieldIndex;
        }

        public bool Equals(RegisterKey other)
        {
            return SlaveAddress == other.SlaveAddress && FunctionCode == other.FunctionCode && Address == other.Address && FieldIndex == other.FieldIndex;
        }

        public override bool Equals(object obj) { return obj is RegisterKey && Equals((RegisterKey)obj); }

        public override int GetHashCode()
        {
            // Packs slave, function code and address into one int and mixes in the segment index.
            // Slave 1, code 0x03, address 0x0010 and index 0 hash to 0x01030010; index 1 XORs 397
            // into that.
            return (SlaveAddress << 24 | FunctionCode << 16 | Address) ^ (FieldIndex * 397);
        }

        public override string ToString()
        {
            // Shows slave, code and address only, as in "Slave1/0x03/0x0010", so keys that differ
            // only in FieldIndex print the same.
            return string.Format("Slave{0}/0x{1:X2}/0x{2:X4}", SlaveAddress, FunctionCode, Address);
        }
    }
}
