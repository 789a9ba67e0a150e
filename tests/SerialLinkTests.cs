/*
 * Drives ModbusRtuService through a pty pair against a MonitorSlave answering at addresses 1 and
 * 2. Covers reads, writes, Modbus exception replies, timeouts for absent slaves, and an address
 * change after which the slave answers only at its new address. FrameTransferred reports each
 * frame as a direction and a hex string.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using InsulationResistanceOnlineMonitor.Communication;
using InsulationResistanceOnlineMonitor.Stubs;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    /// <summary>ModbusRtuService against the monitor stand-in at the other end of a pty pair.</summary>
    public sealed class SerialLinkTests : IDisposable
    {
        private readonly PtyPair _pty = new PtyPair();
        private readonly MonitorSlave _device;
        private readonly ModbusRtuService _service = new ModbusRtuService { ReadTimeoutMs = 300, WriteTimeoutMs = 300 };

        public SerialLinkTests()
        {
            _device = new MonitorSlave(_pty.DeviceEnd, 1, 2);
            _service.Open(new SerialPortConfig { PortName = _pty.ProgramEnd, BaudRate = 9600, DataBits = 8, Parity = Parity.None, StopBits = StopBits.One, Handshake = Handshake.None });
        }

        public void Dispose()
        {
            _service.Dispose();
            _device.Dispose();
            _pty.Dispose();
        }

        [Fact]
        public void ReadsAndWritesRegisters()
        {
            var frames = new List<string>();
            _service.FrameTransferred += (direction, hex) => frames.Add(direction + " " + hex);
            // Value 60 with unit 2 makes input register 0 read 2 << 14 | 60 = 0x803C, and the
            // alarm makes register 7 read 1.
            _device.SetReading(2, 60, 2);
            _device.SetAlarm(2, true);

            ushort[] inputs = _service.ReadInputRegisters(2, 0, 8, CancellationToken.None);
            Assert.Equal(new ushort[] { 2 << 14 | 60, 0, 0, 0, 0, 0, 0, 1 }, inputs);
            // The address holding register of slave 1 reads back its own address, 1.
            Assert.Equal(new ushort[] { 1 }, _service.ReadHoldingRegisters(1, MonitorSlave.AddressRegister, 1, CancellationToken.None));
            // Only the first 17 characters of the reply are compared: slave 2, function 4, byte
            // count 0x10 (16 bytes for 8 registers), then 80 3C from register 0.
            Assert.Equal(new[] { "TX 02 04 00 00 00 08 F1 FF", "RX 02 04 10 80 3C" }, new[] { frames[0], frames[1].Substring(0, 17) });

            // Register 0x0010 is zeroed first, so the 42 read back can only come from the write.
            _device.SetHolding(1, 0x0010, 0);
            _service.WriteSingleRegister(1, 0x0010, 42, CancellationToken.None);
            Assert.Equal(new ushort[] { 42 }, _service.ReadHoldingRegisters(1, 0x0010, 1, CancellationToken.None));
        }

        [Fact]
        public void MissingRegistersAndSlavesAreReported()
        {
            // MonitorSlave answers a read at 0x0050 with exception code 2. Slave 9 never answers,
            // so that read ends in TimeoutException after the 300 ms timeout.
            var exception = Assert.Throws<ModbusException>(() => _service.ReadHoldingRegisters(1, 0x0050, 1, CancellationToken.None));
            Assert.Equal(2, exception.ExceptionCode);
            Assert.Throws<TimeoutException>(() => _service.ReadInputRegisters(9, 0, 1, CancellationToken.None));

            // ProbeSlaveExists reports an absent slave as false rather than throwing.
            Assert.True(_service.ProbeSlaveExists(1, 300, CancellationToken.None));
            Assert.False(_service.ProbeSlaveExists(9, 300, CancellationToken.None));
        }

        [Fact]
        public void SlaveAnswersFromItsNewAddressAfterTheAddressWrite()
        {
            // The final 5 lets the echo come from address 5, since the slave already answers from
            // its new address.
            _service.WriteSingleRegister(1, MonitorSlave.AddressRegister, 5, CancellationToken.None, 0, 5);

            Assert.Equal(new ushort[] { 5 }, _service.ReadHoldingRegisters(5, MonitorSlave.AddressRegister, 1, CancellationToken.None));
            // The old address 1 no longer answers.
            Assert.Throws<TimeoutException>(() => _service.ReadHoldingRegisters(1, MonitorSlave.AddressRegister, 1, CancellationToken.None));
        }
    }
}
