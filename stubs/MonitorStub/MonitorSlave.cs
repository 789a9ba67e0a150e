// Stand-in for the insulation resistance monitor (the RS-485 device is not on these machines).
// A small Modbus RTU slave on a serial port that serves the registers of the built-in device type
// in src/device-types.default.json, for one or more slave addresses.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace InsulationResistanceOnlineMonitor.Stubs
{
    public class MonitorSlave : IDisposable
    {
        /// <summary>Holding register that holds the slave address (the ModifySlaveAddress command writes it).</summary>
        public const ushort AddressRegister = 0x0000;
        /// <summary>Input register: resistance reading in bits 0-13, unit in bits 14-15 (0 KΩ, 1 MΩ, 2 GΩ, 3 TΩ).</summary>
        public const ushort ReadingRegister = 0x0000;
        /// <summary>Input register: 0 normal, 1 alarm.</summary>
        public const ushort AlarmRegister = 0x0007;

        private class Registers
        {
            public readonly Dictionary<ushort, ushort> Holding = new Dictionary<ushort, ushort>();
            public readonly Dictionary<ushort, ushort> Input = new Dictionary<ushort, ushort>();
        }

        private readonly object _lock = new object();
        private readonly Dictionary<byte, Registers> _slaves = new Dictionary<byte, Registers>();
        private readonly SerialPort _port;
        private readonly Thread _thread;
        private volatile bool _running = true;

        public MonitorSlave(string portName, params byte[] slaveAddresses)
        {
            foreach (byte address in slaveAddresses)
            {
                var registers = new Registers();
                registers.Holding[AddressRegister] = address;
                for (ushort i = 0; i <= AlarmRegister; i++) registers.Input[i] = 0;
                _slaves[address] = registers;
                SetReading(address, 120, 1);
            }
            _port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 50 };
            _port.Open();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>Sets the reading register: value (0-16383) and unit (0 KΩ, 1 MΩ, 2 GΩ, 3 TΩ).</summary>
        public void SetReading(byte slave, int value, int unit)
        {
            SetInput(slave, ReadingRegister, (ushort)((unit << 14) | (value & 0x3FFF)));
        }

        public void SetAlarm(byte slave, bool alarm)
        {
            SetInput(slave, AlarmRegister, (ushort)(alarm ? 1 : 0));
        }

        public void SetInput(byte slave, ushort address, ushort value)
        {
            lock (_lock) _slaves[slave].Input[address] = value;
        }

        public void SetHolding(byte slave, ushort address, ushort value)
        {
            lock (_lock) _slaves[slave].Holding[address] = value;
        }

        private void Serve()
        {
            // Every request the program sends (0x03, 0x04, 0x06) is 8 bytes. A pause between bytes
            // ends a partial frame, so the stream resynchronises after noise.
            var frame = new List<byte>();
            while (_running)
            {
                int b;
                try { b = _port.ReadByte(); }
                catch (TimeoutException) { frame.Clear(); continue; }
                catch (Exception) { if (!_running) return; continue; }
                if (b < 0) continue;
                frame.Add((byte)b);
                if (frame.Count < 8) continue;
                byte[] reply = Answer(frame.ToArray());
                frame.Clear();
                if (reply != null) _port.Write(reply, 0, reply.Length);
            }
        }

        private byte[] Answer(byte[] request)
        {
            // A bad CRC or an address that is not served gets no answer, as on a real bus.
            if (Crc(request, 6) != (request[6] | request[7] << 8)) return null;
            byte slave = request[0];
            byte function = request[1];
            int address = request[2] << 8 | request[3];
            int value = request[4] << 8 | request[5];
            lock (_lock)
            {
                Registers registers;
                if (!_slaves.TryGetValue(slave, out registers)) return null;
                if (function == 0x03 || function == 0x04)
                {
                    var table = function == 0x03 ? registers.Holding : registers.Input;
                    var body = new List<byte> { slave, function, (byte)(value * 2) };
                    for (int i = 0; i < value; i++)
                    {
                        ushort v;
                        if (!table.TryGetValue((ushort)(address + i), out v)) return Exception(slave, function, 0x02);
                        body.Add((byte)(v >> 8));
                        body.Add((byte)v);
                    }
                    return WithCrc(body.ToArray());
                }
                if (function == 0x06)
                {
                    if (!registers.Holding.ContainsKey((ushort)address)) return Exception(slave, function, 0x02);
                    if (address == AddressRegister)
                    {
                        if (value < 1 || value > 255) return Exception(slave, function, 0x03);
                        // The slave moves to its new address and answers from there.
                        _slaves.Remove(slave);
                        _slaves[(byte)value] = registers;
                        slave = (byte)value;
                    }
                    registers.Holding[(ushort)address] = (ushort)value;
                    var echo = (byte[])request.Clone();
                    echo[0] = slave;
                    return WithCrc(echo, 6);
                }
                return Exception(slave, function, 0x01);
            }
        }

        private static byte[] Exception(byte slave, byte function, byte code)
        {
            return WithCrc(new byte[] { slave, (byte)(function | 0x80), code });
        }

        private static byte[] WithCrc(byte[] data, int length = -1)
        {
            if (length < 0) length = data.Length;
            var frame = new byte[length + 2];
            Array.Copy(data, frame, length);
            int crc = Crc(frame, length);
            frame[length] = (byte)crc;
            frame[length + 1] = (byte)(crc >> 8);
            return frame;
        }

        private static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join(1000);
            _port.Dispose();
        }
    }
}
