using System;
using System.Text;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// CRC-16/MODBUS: initial value 0xFFFF, reflected polynomial 0xA001, sent low byte first.
    /// </summary>
    public static class Crc16Helper
    {
        public static ushort CalculateCrc16(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x0001) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>The CRC as it goes on the wire: [low byte, high byte].</summary>
        public static byte[] CalculateCrc16Bytes(byte[] data)
        {
            ushort crc = CalculateCrc16(data);
            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }

        /// <summary>True when the check value of ASCII "123456789" comes out as 0x4B37.</summary>
        public static bool SelfTest()
        {
            return CalculateCrc16(Encoding.ASCII.GetBytes("123456789")) == 0x4B37;
        }
    }
}
