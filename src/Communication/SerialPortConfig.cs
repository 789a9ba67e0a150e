/*
 * A config that sets only PortName describes 9600 baud, 8 data bits, no parity, one stop bit and
 * no handshake; PortName itself has no default.
 */
using System.IO.Ports;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// Serial line parameters handed to ModbusRtuService.Open.
    /// </summary>
    public class SerialPortConfig
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
    }
}
