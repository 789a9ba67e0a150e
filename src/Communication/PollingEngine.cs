using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// A single read command polled each cycle.
    /// </summary>
    public sealed class PollCommandConfig
    {
        /// <summary>Slave address the command is sent to.</summary>
        public byte SlaveAddress { get; set; }
        /// <summary>Command name (used in failure messages).</summary>
        public string Name { get; set; }
        /// <summary>Function code: 0x03 (holding registers) or 0x04 (input registers).</summary>
        public byte FunctionCode { get; set; }
        /// <summary>First register address to read.</summary>
        public ushort StartAddress { get; set; }
        /// <summary>Number of registers to read (1~125).</summary>
        public ushort RegisterCount { get; set; }
    }

    /// <summary>
    /// Slave polling configuration: which commands to poll for a slave each cycle and its poll interval.
    /// </summary>
    public sealed class PollSlaveConfig
    {
        /// <summary>Slave address 1~255.</summary>
        public byte SlaveAddress { get; set; }
        /// <summary>
        /// Wait interval after each request to this slave (milliseconds): 0 means no wait (back-to-back polling); otherwise 100~60000ms.
        /// </summary>
        public int IntervalMs { get; set; }
        /// <summary>
        /// Per-slave response timeout (milliseconds): 0 uses service default; non-zero must be within 100~60000ms.
        /// </summary>
        public int ReadTimeoutMs { get; set; }
        /// <summary>Commands this slave polls, in order, each run once per cycle (up to 10).</summary>
        public List<PollCommandConfig> Commands { get; set; }
    }

    /// <summary>
    /// Polling engine: periodically polls multiple slaves in configured order each cycle, on a background thread.
    /// </summary>
    public class PollingEngine : IDisposable
    {
        /// <summary>
        /// MinIntervalMs and MaxIntervalMs also bound the per-slave ReadTimeoutMs in Start.
        /// </summary>
        public const int MinIntervalMs = 100;
        public const int MaxIntervalMs = 60000;
        public const int MinCyclePeriodMs = 1000;
        public const int MaxCyclePeriodMs = 3600000;
        public const int MaxCommandsPerSlave = 10;

        private readonly ModbusRtuService _service;
        private readonly object _stateLock = new object();

        private CancellationTokenSource _cts;
        private Task _pollTask;
        private volatile bool _running;

        /// <summary>
        /// Command read successful notification (one per successful command, in configured order):
        /// pass the configured command info and the read register values. Raised on background thread; subscribers must marshal to UI thread by themselves.
        /// </summary>
        public event Action<PollCommandConfig, ushort[]> PollCommandSucceeded;
        /// <summary>
        /// Command read failed notification: pass the configured command info and failure reason. Raised on background thread; subscribers must marshal to UI thread by themselves.
        /// </summary>
        public event Action<PollCommandConfig, string> PollCommandFailed;
        /// <summary>A slave finished polling its commands this cycle. Raised on background thread; subscribers must marshal to UI thread by themselves.</summary>
        public event Action<byte> SlaveCycleCompleted;
        /// <summary>Slave did not respond (a command timed out). Raised on background thread; subscribers must marshal to UI thread by themselves.</summary>
        public event Action<byte> SlaveOffline;
        /// <summary>Slave responded (first successful command of the slave in a cycle). Raised on background thread; subscribers must marshal to UI thread by themselves.</summary>
        public event Action<byte> SlaveOnline;
        /// <summary>Polling stopped notification (true: abnormal stop triggered by error/port closure; false: normally stopped). Raised on background thread; subscribers must marshal to UI thread by themselves.</summary>
        public event Action<bool> PollingStopped;

        /// <summary>Is polling running?</summary>
        public bool IsRunning => _running;

        public PollingEngine(ModbusRtuService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Start polling: each cycle polls the slaves in order, and each slave's Commands in configured order.
        /// IntervalMs: 0 (no wait) or 100~60000ms between requests; ReadTimeoutMs: 0 uses the service default, otherwise 100~60000ms.
        /// cyclePeriodMs must be within 1~3600s.
        /// </summary>
        public void Start(IList<PollSlaveConfig> slaves, int cyclePeriodMs)
        {
            // All configuration is validated before the state lock is taken, so a bad config
            // throws without touching the running state.
            if (slaves == null || slaves.Count == 0)
                throw new ArgumentException("At least one polling slave must be configured", nameof(slaves));
            if (cyclePeriodMs < MinCyclePeriodMs || cyclePeriodMs > MaxCyclePeriodMs)
                throw new ArgumentOutOfRangeException(nameof(cyclePeriodMs), $"Poll cycle must be between {MinCyclePeriodMs / 1000}~{MaxCyclePeriodMs / 1000}s");

            foreach (var slave in slaves)
            {
                if (slave == null)
                    throw new ArgumentException("Polling slaves cannot be empty", nameof(slaves));
                if (slave.SlaveAddress < 1 || slave.SlaveAddress > 255)
                    throw new ArgumentOutOfRangeException(nameof(slaves), "Slave address must be between 1~255");
                if (slave.IntervalMs != 0 && (slave.IntervalMs < MinIntervalMs || slave.IntervalMs > MaxIntervalMs))
                    throw new ArgumentOutOfRangeException(nameof(slaves), $"Frame interval must be 0 (no wait) or {MinIntervalMs}~{MaxIntervalMs}ms");
                if (slave.ReadTimeoutMs != 0 && (slave.ReadTimeoutMs < MinIntervalMs || slave.ReadTimeoutMs > MaxIntervalMs))
                    throw new ArgumentOutOfRangeException(nameof(slaves), $"Slave {slave.SlaveAddress} read timeout must be 0 (use service default) or 100~60000ms");
                if (slave.Commands == null || slave.Commands.Count == 0)
                    throw new ArgumentException($"Slave {slave.SlaveAddress} has no polling commands", nameof(slaves));
                if (slave.Commands.Count > MaxCommandsPerSlave)
                    throw new ArgumentException($"Slave {slave.SlaveAddress} polling commands exceed {MaxCommandsPerSlave} limit", nameof(slaves));
                foreach (var cmd in slave.Commands)
                {
                    if (cmd == null)
                        throw new ArgumentException("Polling command cannot be empty", nameof(slaves));
                    if (cmd.FunctionCode != 0x03 && cmd.FunctionCode != 0x04)
                        throw new ArgumentOutOfRangeException(nameof(slaves), $"Polling command function code must be 0x03 or 0x04, got 0x{cmd.FunctionCode:X2}");
                    if (cmd.RegisterCount < 1 || cmd.RegisterCount > 125)
                        throw new ArgumentOutOfRangeException(nameof(slaves), "Read count must be between 1~125");
                }
            }

            lock (_stateLock)
            {
                if (_running)
                    throw new InvalidOperationException("Polling already running; stop current polling first.");

                if (!_service.IsOpen)
                    throw new InvalidOperationException("Port not open; cannot start polling.");

                // Only the list is copied, so later adds or removes in the caller's list do not
                // affect the run. The config objects themselves are shared, and the loop sees
                // edits made to them.
                var snapshot = new PollSlaveConfig[slaves.Count];
                for (int i = 0; i < slaves.Count; i++)
                    snapshot[i] = slaves[i];

                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;
                // _running is set under the lock before the task starts, so a concurrent second
                // Start fails with "already running".
                _running = true;

                // LongRunning asks the default scheduler for a dedicated thread, since the loop
                // blocks on serial reads and waits for its whole lifetime. The task is not given
                // the token: the loop watches it, so a Stop before the loop begins still runs the
                // loop's finally, which clears _running.
                _pollTask = Task.Factory.StartNew(() => PollLoop(snapshot, cyclePeriodMs, token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>Stop polling and wait within waitTimeoutMs for background thread to exit.</summary>
        public bool Stop(int waitTimeoutMs = 3000)
        {
            CancellationTokenSource cts;
            Task task;
            lock (_stateLock)
            {
                if (!_running)
                    return true;
                // Cancel and Wait run outside the lock because the loop's finally takes _stateLock
                // on exit. Holding it here would block that exit until the wait timed out.
                cts = _cts;
                task = _pollTask;
            }

            if (cts != null)
            {
                try { cts.Cancel(); }
                catch (ObjectDisposedException) { /* Disposed concurrently by the exiting poll loop */ }
            }

            bool stopped = true;
            if (task != null)
            {
                // Returns false if the loop has not ended within waitTimeoutMs; cancellation has
                // been requested either way. A faulted task counts as stopped.
                try { stopped = task.Wait(waitTimeoutMs); }
                catch (AggregateException) { stopped = true; }
            }

            return stopped;
        }

        private void PollLoop(PollSlaveConfig[] slaves, int cyclePeriodMs, CancellationToken token)
        {
            // Single-exit cleanup: regardless of exit reason (cancellation/IO error),
            // finally resets the running state and raises PollingStopped.
            bool abnormal = false;
            try
            {
                // first skips the pause only before the very first request of the run. pauseMs
                // carries across slaves and cycles, so the first request of each later cycle still
                // waits the previous sender's interval, on top of the cycle sleep.
                bool first = true;
                int pauseMs = 0;

                while (!token.IsCancellationRequested)
                {
                    // Timing anchor: the cycle period is measured from the start of this cycle.
                    var cycleStart = System.Diagnostics.Stopwatch.StartNew();
                    foreach (var slave in slaves)
                    {
                        bool stop = false;
                        bool timedOut = false; // A command of this slave timed out this cycle
                        bool anySuccess = false; // A command of this slave succeeded this cycle
                        foreach (var pollCmd in slave.Commands)
                        {
                            // Wait the interval of the slave that sent the previous request (skipped for the very first request and when the interval is 0).
                            if (!first && pauseMs > 0 && token.WaitHandle.WaitOne(pauseMs))
                            {
                                stop = true;
                                break;
                            }
                            first = false;
                            // Set before the read, so the next request waits this slave's interval
                            // even if this one fails.
                            pauseMs = (slave.IntervalMs > 0) ? slave.IntervalMs : 0;

                            if (token.IsCancellationRequested)
                            {
                                stop = true;
                                break;
                            }

                            try
                            {
                                // 0 means the service's current ReadTimeoutMs, read for every
                                // command, so changing it while polling takes effect on the next
                                // command.
                                int pollTimeoutMs = (slave.ReadTimeoutMs > 0) ? slave.ReadTimeoutMs : _service.ReadTimeoutMs;
                                ushort[] values = ReadCommand(pollCmd, token, pollTimeoutMs);
                                RaiseCommandSucceeded(pollCmd, values);
                                // SlaveOnline fires at the first success of every cycle, not only
                                // on a change of state, and SlaveOffline fires on every timed-out
                                // cycle. Subscribers have to detect transitions themselves.
                                if (!anySuccess)
                                {
                                    RaiseSlaveOnline(slave.SlaveAddress);
                                    anySuccess = true;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                stop = true;
                                break;
                            }
                            catch (TimeoutException ex)
                            {
                                // The request went to pollCmd.SlaveAddress, which the message
                                // names; the offline event names the owning slave.SlaveAddress.
                                RaiseCommandFailed(pollCmd, $"Poll failed (slave {pollCmd.SlaveAddress}, command \"{pollCmd.Name}\"): {ex.Message}");
                                RaiseSlaveOffline(slave.SlaveAddress);
                                timedOut = true;
                                // Slave not responding: skip its remaining commands this cycle; other slaves are still polled.
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Other failures, such as an exception reply, a CRC error or a
                                // malformed frame, are reported, and polling continues with this
                                // slave's next command. Such a failure marks the slave neither
                                // online nor offline. Only an IO error or a closed port ends the
                                // loop.
                                RaiseCommandFailed(pollCmd, $"Poll failed (slave {pollCmd.SlaveAddress}, command \"{pollCmd.Name}\"): {ex.Message}");
                                // A port IOException may arrive wrapped, hence the walk through
                                // InnerException.
                                if (IsIOException(ex) || !_service.IsOpen)
                                {
                                    abnormal = true;
                                    stop = true;
                                    break;
                                }
                            }
                        }

                        // return goes straight to the finally, so the interrupted slave gets no
                        // SlaveCycleCompleted.
                        if (stop)
                            return;

                        // The slave timed out: no extra wait before the next request.
                        if (timedOut) pauseMs = 0;
                        // A timed-out slave is still reported as completed; the only change is
                        // that the next request has no pause.
                        RaiseSlaveCycleCompleted(slave.SlaveAddress);
                    }

                    // Sleep for the rest of the cycle period measured from the cycle start;
                    // If elapsed already exceeds cyclePeriodMs, immediately enter next round.
                    {
                        long remaining;
                        do
                        {
                            // Example: with a 5000ms period and 1200ms spent on the slaves, 3800ms
                            // are slept in slices of 1000, 1000, 1000 and 800. A cycle that took
                            // 6000ms starts the next one at once; missed time is never made up.
                            remaining = cyclePeriodMs - cycleStart.ElapsedMilliseconds;
                            if (remaining <= 0) break;
                            // Sleep in slices of at most 1000ms.
                            int slice = remaining > 1000 ? 1000 : (int)remaining;
                            // WaitOne returns true when the token is cancelled, which ends the
                            // loop without finishing the slice.
                            if (token.WaitHandle.WaitOne(slice))
                                return;
                        } while (true);
                    }
                }
            }
            finally
            {
                lock (_stateLock)
                {
                    _running = false;
                    // Dispose the token source of this run and clear it.
                    if (_cts != null && _cts.Token == token)
                    {
                        _cts.Dispose();
                        _cts = null;
                    }
                    _pollTask = null;
                }

                // causedByError = abnormal exit due to error or port closure (not externally user-requested cancellation).
                bool causedByError = abnormal || !token.IsCancellationRequested;
                // Raised after _running is cleared, so a handler may call Start again.
                RaisePollingStopped(causedByError);
            }
        }

        private ushort[] ReadCommand(PollCommandConfig cmd, CancellationToken token, int pollTimeoutMs)
        {
            if (cmd.FunctionCode == 0x04)
                return _service.ReadInputRegisters(cmd.SlaveAddress, cmd.StartAddress, cmd.RegisterCount, token, pollTimeoutMs);
            return _service.ReadHoldingRegisters(cmd.SlaveAddress, cmd.StartAddress, cmd.RegisterCount, token, pollTimeoutMs);
        }

        private void RaiseCommandSucceeded(PollCommandConfig cmd, ushort[] values)
        {
            PollCommandSucceeded?.Invoke(cmd, values);
        }

        private void RaiseCommandFailed(PollCommandConfig cmd, string message)
        {
            PollCommandFailed?.Invoke(cmd, message);
        }

        private void RaiseSlaveCycleCompleted(byte slave)
        {
            SlaveCycleCompleted?.Invoke(slave);
        }

        private void RaiseSlaveOffline(byte slave)
        {
            SlaveOffline?.Invoke(slave);
        }

        private void RaiseSlaveOnline(byte slave)
        {
            SlaveOnline?.Invoke(slave);
        }

        private void RaisePollingStopped(bool causedByError)
        {
            PollingStopped?.Invoke(causedByError);
        }

        /// <summary>
        /// Walk the InnerException chain (up to 5 levels) to determine whether this is a port IO exception.
        /// </summary>
        private static bool IsIOException(Exception ex)
        {
            // Stops after five levels, so a very deep chain is not walked in full.
            Exception e = ex;
            for (int i = 0; e != null && i < 5; e = e.InnerException, i++)
            {
                if (e is System.IO.IOException) return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Waits up to the default 3000ms for the loop; the service itself is not disposed
            // here.
            Stop();
        }
    }
}
