/*
 * Starts socat to join two raw, no-echo pseudo terminals under links in the temp folder, and kills
 * it on Dispose. Tests using it need socat on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace InsulationResistanceOnlineMonitor.Tests
{
    /// <summary>
    /// A connected pair of pseudo terminals made by socat: the device stand-in opens one end, the
    /// program's ModbusRtuService the other.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;

        public string DeviceEnd { get; }
        public string ProgramEnd { get; }

        public PtyPair()
        {
            // Eight hex characters of a new GUID give each pair its own link names.
            string stem = Path.Combine(Path.GetTempPath(), "irom-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            DeviceEnd = stem + "-device";
            ProgramEnd = stem + "-program";
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={DeviceEnd} pty,raw,echo=0,link={ProgramEnd}") { UseShellExecute = false });
            // Waits up to 50 × 100 ms = 5 s for socat to create both links.
            for (int i = 0; i < 50 && !(File.Exists(DeviceEnd) && File.Exists(ProgramEnd)); i++)
                Thread.Sleep(100);
            if (!File.Exists(ProgramEnd))
                throw new InvalidOperationException("socat did not make the pty pair");
        }

        public void Dispose()
        {
            // The WaitForExit after Kill bounds the wait to 2 s before the process handle is
            // released.
            if (!_socat.HasExited) _socat.Kill();
            _socat.WaitForExit(2000);
            _socat.Dispose();
        }
    }
}
