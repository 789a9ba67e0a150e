using System;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// A Modbus protocol failure: a slave exception reply (with its slave address and exception
    /// code) or a malformed reply. It is not an IOException, so PollingEngine keeps polling after it.
    /// </summary>
    public class ModbusException : Exception
    {
        /// <summary>Slave that sent the exception reply; 0 for a malformed reply.</summary>
        public byte SlaveAddress { get; private set; }

        /// <summary>Modbus exception code from the reply; 0 for a malformed reply.</summary>
        public byte ExceptionCode { get; private set; }

        public ModbusException(string message) : base(message)
        {
        }

        public ModbusException(byte slaveAddress, byte exceptionCode, string message) : base(message)
        {
            SlaveAddress = slaveAddress;
            ExceptionCode = exceptionCode;
        }
    }

    /// <summary>
    /// A reply whose CRC does not match its bytes. Kept apart from ModbusException so callers can
    /// tell a corrupt frame from a slave's answer.
    /// </summary>
    public class ModbusCrcException : Exception
    {
        public ModbusCrcException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Texts for the standard Modbus exception codes.
    /// </summary>
    public static class ModbusExceptionCodes
    {
        public static string GetDescription(byte exceptionCode)
        {
            switch (exceptionCode)
            {
                case 0x01: return "01 Illegal Function";
                case 0x02: return "02 Illegal Data Address";
                case 0x03: return "03 Illegal Data Value";
                case 0x04: return "04 Slave Device Failure";
                case 0x05: return "05 Acknowledge";
                case 0x06: return "06 Slave Device Busy";
                case 0x08: return "08 Memory Parity Error";
                case 0x0A: return "0A Gateway Path Unavailable";
                case 0x0B: return "0B Gateway Target Device Failed to Respond";
                default: return string.Format("Unknown exception code 0x{0:X2}", exceptionCode);
            }
        }
    }
}
