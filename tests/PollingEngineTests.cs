/*
 * Runs PollingEngine on a real ModbusRtuService opened on one end of a PtyPair, with MonitorSlave
 * answering at address 1 on the other end. Engine events arrive on the poll thread, so handlers
 * only collect into concurrent queues, and the test thread waits with a CountdownEvent or SpinWait
 * before asserting. Dispose tears down in reverse order of construction: engine, service,
 * MonitorSlave, then the pty pair.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using InsulationResistanceOnlineMonitor.Communication;
using InsulationResistanceOnlineMonitor.Stubs;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    /// <summary>PollingEngine over ModbusRtuService, the monitor stand-in at the other end.</summary>
    public sealed class PollingEngineTests : IDisposable
    {
        private readonly PtyPair _pty = new PtyPair();
        private readonly MonitorSlave _device;
        /// <summary>
        /// A 300 ms read timeout keeps the wait on an absent slave short.
        /// </summary>
        private readonly ModbusRtuService _service = new ModbusRtuService { ReadTimeoutMs = 300 };
        private readonly PollingEngine _engine;

        public PollingEngineTests()
        {
            _device = new MonitorSlave(_pty.DeviceEnd, 1);
            _service.Open(new SerialPortConfig { PortName = _pty.ProgramEnd, BaudRate = 9600, DataBits = 8, Parity = Parity.None, StopBits = StopBits.One });
            _engine = new PollingEngine(_service);
        }

        public void Dispose()
        {
            _engine.Dispose();
            _service.Dispose();
            _device.Dispose();
            _pty.Dispose();
        }

        /// <summary>
        /// Builds a config with a single read of 8 registers from address 0, by default function 4
        /// (input registers).
        /// </summary>
        private static PollSlaveConfig Slave(byte address, byte functionCode = 0x04)
        {
            return new PollSlaveConfig
            {
                SlaveAddress = address,
                ReadTimeoutMs = 300,
                Commands = new List<PollCommandConfig>
                {
                    new PollCommandConfig { SlaveAddress = address, Name = "Read Status", FunctionCode = functionCode, StartAddress = 0, RegisterCount = 8 }
                }
            };
        }

        [Fact]
        public void PollsPresentAndAbsentSlaves()
        {
            // Slave 1 gets value 75 with unit 1, so input register 0 reads 1 << 14 | 75 = 16459.
            _device.SetReading(1, 75, 1);
            var succeeded = new ConcurrentQueue<Tuple<byte, ushort[]>>();
            var offline = new ConcurrentQueue<byte>();
            var completed = new ConcurrentQueue<byte>();
            var stopped = new ConcurrentQueue<bool>();
            // It counts down one completed cycle per slave. The handler checks CurrentCount
            // because cycles keep completing until Stop, and Signal on a zero count throws.
            var bothDone = new CountdownEvent(2);
            _engine.PollCommandSucceeded += (cmd, values) => succeeded.Enqueue(Tuple.Create(cmd.SlaveAddress, values));
            _engine.SlaveOffline += slave => offline.Enqueue(slave);
            _engine.SlaveCycleCompleted += slave => { completed.Enqueue(slave); if (bothDone.CurrentCount > 0) bothDone.Signal(); };
            _engine.PollingStopped += error => stopped.Enqueue(error);

            // No device answers at address 9, so its read times out and it is reported offline
            // while slave 1 succeeds.
            _engine.Start(new[] { Slave(1), Slave(9) }, 1000);
            Assert.True(bothDone.Wait(5000));
            Assert.True(_engine.Stop(3000));

            Tuple<byte, ushort[]> first;
            Assert.True(succeeded.TryPeek(out first));
            Assert.Equal(1, first.Item1);
            Assert.Equal(1 << 14 | 75, first.Item2[0]);
            Assert.Contains((byte)9, offline);
            Assert.DoesNotContain((byte)1, offline);
            // The first two cycles complete in config order, slave 1 and then slave 9.
            Assert.Equal(new byte[] { 1, 9 }, completed.ToArray()[..2]);
            // PollingStopped may be raised after Stop returns, so this waits up to 2 s. A single
            // false then means the run stopped without error.
            SpinWait.SpinUntil(() => !stopped.IsEmpty, 2000);
            Assert.Equal(new[] { false }, stopped.ToArray());
            Assert.False(_engine.IsRunning);
        }

        [Fact]
        public void StopRightAfterStartEndsTheRun()
        {
            // Stop may cancel before the poll thread has begun; repeated so that order comes up.
            for (int i = 0; i < 500; i++)
            {
                _engine.Start(new[] { Slave(1) }, 1000);
                Assert.True(_engine.Stop(3000));
                Assert.False(_engine.IsRunning);
            }
        }

        [Fact]
        public void StartRefusesBadSettingsBeforeRunning()
        {
            // None of these starts the engine: an empty slave list, an interval of 999 ms (1000 is
            // accepted), and a poll command using write function 6.
            Assert.Throws<ArgumentException>(() => _engine.Start(new PollSlaveConfig[0], 1000));
            Assert.Throws<ArgumentOutOfRangeException>(() => _engine.Start(new[] { Slave(1) }, 999));
            Assert.Throws<ArgumentOutOfRangeException>(() => _engine.Start(new[] { Slave(1, 0x06) }, 1000));
            Assert.False(_engine.IsRunning);
        }
    }
}
