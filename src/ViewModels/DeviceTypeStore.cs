/*
 * Defines serializable settings and history data for devices addressed by slave number.
 * DeviceTypeStore groups profiles, bindings and per-slave poll intervals, and HistoryEntry holds
 * one timestamped reading of a slave as a list of register items. HistoryRecordRow and
 * PivotColumnInfo carry no data-contract attributes, so they stay out of the serialized form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    [DataContract]
    public class SlavePollSetting
    {
        [DataMember] public byte SlaveAddress { get; set; }
        [DataMember] public int IntervalMs { get; set; }
    }

    [DataContract]
    public class DeviceTypeStore
    {
        /// <summary>
        /// The initializers give a newly constructed store empty collections rather than null.
        /// </summary>
        [DataMember] public ObservableCollection<DeviceProfile> Profiles { get; set; } = new ObservableCollection<DeviceProfile>();
        [DataMember] public ObservableCollection<SlaveBinding> Bindings { get; set; } = new ObservableCollection<SlaveBinding>();
        [DataMember] public ObservableCollection<SlavePollSetting> Slaves { get; set; } = new ObservableCollection<SlavePollSetting>();
    }

    [DataContract]
    public class RegisterHistoryItem
    {
        [DataMember] public string RegisterKey { get; set; }
        [DataMember] public string RegisterName { get; set; }
        [DataMember] public string DisplayValue { get; set; }
        [DataMember] public string Unit { get; set; }
    }

    /// <summary>
    /// Holds the fields of one HistoryEntry together with those of one of its RegisterHistoryItem
    /// values as a single flat row.
    /// </summary>
    public class HistoryRecordRow
    {
        public DateTime Timestamp { get; set; }
        public byte SlaveAddress { get; set; }
        public string DeviceTypeId { get; set; }
        public string DeviceTypeName { get; set; }
        public string RegisterKey { get; set; }
        public string RegisterName { get; set; }
        public string DisplayValue { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// HH gives a 24-hour clock and fff three fractional digits, so readings within the same
        /// second can still be told apart.
        /// </summary>
        public string TimestampText { get { return Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"); } }
        public string SlaveAddressText { get { return SlaveAddress.ToString(); } }
    }

    public class PivotColumnInfo
    {
        public string RegisterKey { get; set; }
        public string ColumnName { get; set; }
        public bool IsBitField { get; set; }
        public List<string> BitFieldNames { get; set; }
    }

    [DataContract]
    public class HistoryEntry
    {
        [DataMember] public DateTime Timestamp { get; set; }
        [DataMember] public byte SlaveAddress { get; set; }
        [DataMember] public string DeviceTypeId { get; set; }
        /// <summary>
        /// Has no initializer, so a new entry's Items is null until a list is assigned.
        /// </summary>
        [DataMember] public List<RegisterHistoryItem> Items { get; set; }
    }
}
