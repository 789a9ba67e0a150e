// Stand-in for the insulation resistance monitor: console start of MonitorSlave.
// Usage: dotnet run --project stubs/MonitorStub -- <port> <slave address>...
// Then type "reading <slave> <value> <unit 0-3>", "alarm <slave> 0|1" or "quit".
using System;
using System.Linq;

namespace InsulationResistanceOnlineMonitor.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: MonitorStub <port> <slave address>...");
                return 2;
            }
            byte[] addresses = args.Skip(1).Select(byte.Parse).ToArray();
            using (var slave = new MonitorSlave(args[0], addresses))
            {
                Console.WriteLine("Monitor stand-in on {0}, slaves {1}", args[0], string.Join(", ", addresses));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        if (words.Length == 4 && words[0] == "reading")
                            slave.SetReading(byte.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3]));
                        else if (words.Length == 3 && words[0] == "alarm")
                            slave.SetAlarm(byte.Parse(words[1]), words[2] == "1");
                        else
                            Console.WriteLine("Commands: reading <slave> <value> <unit 0-3> | alarm <slave> 0|1 | quit");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            return 0;
        }
    }
}
