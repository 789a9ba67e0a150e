using System.Runtime.Serialization;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// Data type enum
    /// </summary>
    [DataContract]
    public enum DataType
    {
        /// <summary>
        /// Each member is stored as its EnumMember string, not its name or number. Members can be
        /// reordered, but changing a Value string breaks reading data saved with the old string.
        /// </summary>
        [EnumMember(Value = "UInt16")]
        UInt16,
        [EnumMember(Value = "Int16")]
        Int16,
        [EnumMember(Value = "UInt32")]
        UInt32,
        [EnumMember(Value = "Float32")]
        Float32
    }

    /// <summary>
    /// Value mode enum
    /// </summary>
    [DataContract]
    public enum ValueMode
    {
        [EnumMember(Value = "Linear")]
        Linear,
        [EnumMember(Value = "ValueMap")]
        ValueMap,
        [EnumMember(Value = "BitField")]
        BitField
    }

    /// <summary>
    /// Special command type: None = regular command; ModifySlaveAddress = slave address modify.
    /// </summary>
    [DataContract]
    public enum SpecialCommandType
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "ModifySlaveAddress")]
        ModifySlaveAddress
    }

    /// <summary>
    /// Data display category enum (Numeric = analog numeric value; Text = text; Status = status/bit flags).
    /// </summary>
    [DataContract]
    public enum DisplayCategory
    {
        [EnumMember(Value = "Numeric")]
        Numeric,
        [EnumMember(Value = "Text")]
        Text,
        [EnumMember(Value = "Status")]
        Status
    }

    /// <summary>
    /// Write data mode: how command write values are produced.
    /// </summary>
    [DataContract]
    public enum WriteDataMode
    {
        /// <summary>
        /// The same rule applies here: the EnumMember strings are the stored form.
        /// </summary>
        [EnumMember(Value = "MaskBits")]
        MaskBits,
        [EnumMember(Value = "UserInput")]
        UserInput,
        [EnumMember(Value = "FixedValue")]
        FixedValue
    }
}
