using System;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// One line of the communication log. Direction is "TX", "RX", "ERR" or "SYS".
    /// </summary>
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Direction { get; set; }
        public string Message { get; set; }
    }
}
