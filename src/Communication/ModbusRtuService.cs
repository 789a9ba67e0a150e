using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace InsulationResistanceOnlineMonitor.Communication
{
    /// <summary>
    /// Wraps one SerialPort as a Modbus RTU master for function codes 0x03, 0x04 and 0x06. Every
    /// request/response pair goes through ExecuteTransaction under _transactionLock, so callers on
    /// different threads never interleave frames on the bus.
    /// </summary>
    public class ModbusRtuService : IDisposable
    {
        private readonly SemaphoreSlim _transactionLock = new SemaphoreSlim(1, 1);   // Serialized: one transaction per port at a time
        private SerialPort _serialPort;
        private bool _disposed;

        private int _readTimeoutMs = 1000;
        private int _writeTimeoutMs = 1000;

        // Bytes are read in short slices so that cancellation is observed while waiting for a response
        private const int ReadSliceMs = 100;

        /// <summary>
        /// Sent / received frame event; Direction is "TX" (sent) or "RX" (received), HexText is space-separated uppercase hex (e.g., "01 05 00 0A FF 00 AD A1").
        /// Subscribers must marshal to UI thread themselves (uniform handling at call site).
        /// </summary>
        public event Action<string, string> FrameTransferred;

        /// <summary>Is port open?</summary>
        public bool IsOpen => _serialPort != null && _serialPort.IsOpen;

        /// <summary>Read timeout (ms). Changes are passed to internal port when open.</summary>
        public int ReadTimeoutMs
        {
            get { return _readTimeoutMs; }
            set
            {
                // The floor is ReadSliceMs, the length of one read slice in ReadOneByte.
                if (value < ReadSliceMs)
                    throw new ArgumentOutOfRangeException(nameof(value), "Read timeout cannot be less than 100ms");

                _readTimeoutMs = value;
                if (_serialPort != null)
                {
                    // During a receive, ReadOneByte overwrites the port's ReadTimeout with slice
                    // lengths. _readTimeoutMs keeps the configured value, and transactions use
                    // that.
                    _serialPort.ReadTimeout = value;
                }
            }
        }

        /// <summary>Write timeout (ms). Changes are passed to internal port when open.</summary>
        public int WriteTimeoutMs
        {
            get { return _writeTimeoutMs; }
            set
            {
                if (value < ReadSliceMs)
                    throw new ArgumentOutOfRangeException(nameof(value), "Write timeout cannot be less than 100ms");

                _writeTimeoutMs = value;
                if (_serialPort != null)
                {
                    _serialPort.WriteTimeout = value;
                }
            }
        }

        /// <summary>
        /// Open the port with the specified port parameters.
        /// </summary>
        public void Open(SerialPortConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (string.IsNullOrEmpty(config.PortName))
                throw new ArgumentException("Port name cannot be empty", nameof(config));

            // Close existing port first to avoid resource leaks
            Close();

            // The port is built locally and stored in _serialPort only after Open succeeds. A
            // failed open therefore leaves the service closed with IsOpen false, because the
            // previous port was already closed above.
            var port = new SerialPort(config.PortName, config.BaudRate, config.Parity, config.DataBits, config.StopBits);
            port.ReadTimeout = _readTimeoutMs;
            port.WriteTimeout = _writeTimeoutMs;
            port.Handshake = config.Handshake;

            try
            {
                port.Open();
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each failure path disposes the half-created port before rethrowing. The wrapped
                // exceptions keep their types, so callers can still catch
                // UnauthorizedAccessException or IOException.
                port.Dispose();
                throw new UnauthorizedAccessException($"Failed to open port {config.PortName}: port is occupied by another program or no access permission.", ex);
            }
            catch (System.IO.IOException ex)
            {
                port.Dispose();
                throw new System.IO.IOException($"Failed to open port {config.PortName}: port does not exist or IO error occurred.", ex);
            }
            catch
            {
                port.Dispose();
                throw;
            }

            _serialPort = port;
        }

        /// <summary>
        /// Close port. Can be called repeatedly; no exception thrown when port is closed.
        /// </summary>
        public void Close()
        {
            if (_serialPort != null)
            {
                try
                {
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }
                }
                catch (System.IO.IOException)
                {
                    // In disconnect/disposal scenarios allow IO exceptions to be ignored
                }
                finally
                {
                    // Dispose and reset run even when Close throws, so a port that failed to close
                    // is not kept. Later Close calls then do nothing.
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }
        }

        /// <summary>
        /// [0x03] Read holding registers: send request and parse response; waits until response arrives or timeout.
        /// pollTimeoutMs is <= 0 to use ReadTimeoutMs.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort registerCount, CancellationToken cancellationToken, int pollTimeoutMs = 0)
        {
            byte[] request = BuildReadHoldingRegistersFrame(slaveAddress, startAddress, registerCount);
            byte[] response = ExecuteTransaction(request, cancellationToken, pollTimeoutMs);
            return ParseReadRegistersResponse(0x03, slaveAddress, response, registerCount);
        }

        /// <summary>
        /// [0x04] Read input registers: send request and parse response; waits until response arrives or timeout.
        /// pollTimeoutMs is <= 0 to use ReadTimeoutMs.
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort registerCount, CancellationToken cancellationToken, int pollTimeoutMs = 0)
        {
            byte[] request = BuildReadInputRegistersFrame(slaveAddress, startAddress, registerCount);
            byte[] response = ExecuteTransaction(request, cancellationToken, pollTimeoutMs);
            return ParseReadRegistersResponse(0x04, slaveAddress, response, registerCount);
        }

        /// <summary>
        /// Probe whether a slave at the specified address answers on the current link (connectivity pre-check): false only if there is no response.
        /// </summary>
        public bool ProbeSlaveExists(byte slaveAddress, int timeoutMs, CancellationToken cancellationToken)
        {
            // Any response (even a slave exception response) counts as device exists
            try
            {
                // Register 0 with count 1 is read only to get some reply; the values are
                // discarded.
                ReadHoldingRegisters(slaveAddress, 0, 1, cancellationToken, timeoutMs);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                // A slave may not support 0x03; probe by 0x04 below
            }
            catch (ModbusException)
            {
                return true; // Exception response returned: slave exists, just address abnormal
            }
            catch (ModbusCrcException)
            {
                // A CRC failure still means bytes arrived from the slave, so it counts as a reply.
                return true;
            }
            catch (System.IO.IOException)
            {
                return false; // Port IO failure: no answer could be received
            }
            catch
            {
                // Any other exception is local (for example the port is not open): nothing was
                // received, so the probe ends as not found, without trying 0x04.
                return false;
            }

            try
            {
                // This is reached only after the 0x03 attempt timed out. As in that attempt, an
                // unexpected exception here counts as no response. A missing slave therefore costs
                // two full timeouts, e.g. 2 × 500ms = 1s with timeoutMs 500.
                ReadInputRegisters(slaveAddress, 0, 1, cancellationToken, timeoutMs);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (ModbusException)
            {
                return true;
            }
            catch (ModbusCrcException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// [0x06] Write single register: send request and verify response echo; waits until response arrives or timeout.
        /// writeTimeoutMs is <= 0 to use ReadTimeoutMs.
        /// acceptAltSlaveAddress is used when the written value changes the slave address: the slave may already echo from its new address,
        /// so pass that address here to accept it in the echo header (the rest of the echo is still compared); null requires the request address.
        /// </summary>
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value, CancellationToken cancellationToken, int writeTimeoutMs = 0, byte? acceptAltSlaveAddress = null)
        {
            byte[] request = BuildWriteSingleRegisterFrame(slaveAddress, registerAddress, value);
            byte[] response = ExecuteTransaction(request, cancellationToken, writeTimeoutMs);
            // The request is passed to the parser because the 0x06 reply must echo it.
            ParseWriteSingleRegisterResponse(slaveAddress, request, response, acceptAltSlaveAddress);
        }

        /// <summary>
        /// Build read holding registers request frame [SlaveAddress 0x03 StartHi StartLo CountHi CountLo CRCLo CRCHi] (contains CRC).
        /// </summary>
        public static byte[] BuildReadHoldingRegistersFrame(byte slaveAddress, ushort startAddress, ushort registerCount)
        {
            return BuildReadRegistersFrame(0x03, slaveAddress, startAddress, registerCount);
        }

        /// <summary>
        /// Build read input registers request frame (same format as holding registers but function code 0x04, contains CRC).
        /// </summary>
        public static byte[] BuildReadInputRegistersFrame(byte slaveAddress, ushort startAddress, ushort registerCount)
        {
            return BuildReadRegistersFrame(0x04, slaveAddress, startAddress, registerCount);
        }

        private static byte[] BuildReadRegistersFrame(byte functionCode, byte slaveAddress, ushort startAddress, ushort registerCount)
        {
            ValidateSlaveAddress(slaveAddress);
            // 125 is the largest count whose reply fits the one-byte byte count and the 256-byte
            // RTU frame: 3 + 250 + 2 = 255 bytes.
            if (registerCount < 1 || registerCount > 125)
                throw new ArgumentOutOfRangeException(nameof(registerCount), "Read count must be between 1~125");

            // Fields are big-endian (high byte first); only the CRC added by AppendCrc is low byte
            // first. Example: start 0x0100 and count 2 give 01 00 00 02.
            return AppendCrc(new[]
            {
                slaveAddress,
                functionCode,
                (byte)(startAddress >> 8), (byte)(startAddress & 0xFF),
                (byte)(registerCount >> 8), (byte)(registerCount & 0xFF)
            });
        }

        /// <summary>
        /// Build write-single-register request frame [SlaveAddress 0x06 AddrHi AddrLo ValueHi ValueLo CRCLo CRCHi] (contains CRC).
        /// The 0x06 response echoes this frame.
        /// </summary>
        public static byte[] BuildWriteSingleRegisterFrame(byte slaveAddress, ushort registerAddress, ushort value)
        {
            ValidateSlaveAddress(slaveAddress);
            return AppendCrc(new byte[]
            {
                slaveAddress,
                0x06,
                (byte)(registerAddress >> 8), (byte)(registerAddress & 0xFF),
                (byte)(value >> 8), (byte)(value & 0xFF)
            });
        }

        /// <summary>
        /// Parse read holding/input registers response frame
        /// [SlaveAddress FunctionCode ByteCount(2*N) Data... CRCLo CRCHi], verify each field.
        /// </summary>
        public static ushort[] ParseReadHoldingRegistersResponse(byte slaveAddress, byte[] response, ushort expectedCount)
        {
            return ParseReadRegistersResponse(0x03, slaveAddress, response, expectedCount);
        }

        /// <summary>
        /// Parse read input registers response frame (function code 0x04).
        /// </summary>
        public static ushort[] ParseReadInputRegistersResponse(byte slaveAddress, byte[] response, ushort expectedCount)
        {
            return ParseReadRegistersResponse(0x04, slaveAddress, response, expectedCount);
        }

        private static ushort[] ParseReadRegistersResponse(byte functionCode, byte slaveAddress, byte[] response, ushort expectedCount)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));
            // Five bytes is the shortest valid reply (an exception frame). ValidateResponseHeader
            // indexes response[0..2], so shorter input is rejected first.
            if (response.Length < 5)
                throw new ModbusException($"Response frame too short (only {response.Length} bytes); frame incomplete.");

            ValidateResponseHeader(slaveAddress, functionCode, response);

            int byteCount = response[2];
            // Checked against the requested count, so a reply to a different request cannot pass
            // as this one. For example, 10 registers need byte count 20 and a 25-byte frame.
            if (byteCount != expectedCount * 2)
                throw new ModbusException($"Response data length mismatch: expected {expectedCount * 2} bytes, got {byteCount} bytes.");
            if (response.Length != 3 + byteCount + 2)
                throw new ModbusException("Response frame total length inconsistent with byte count declaration; frame may be corrupt.");

            // The CRC is verified only after the length checks, so VerifyCrc always finds its two
            // bytes at the end.
            VerifyCrc(response);

            var values = new ushort[expectedCount];
            for (int i = 0; i < expectedCount; i++)
            {
                // Each register is big-endian: bytes 0x12 0x34 give 0x1234 (4660).
                int hi = response[3 + i * 2];
                int lo = response[4 + i * 2];
                values[i] = (ushort)((hi << 8) | lo);
            }
            return values;
        }

        /// <summary>
        /// Parse write single register response frame: normally 8-byte echo [SlaveAddress 0x06 AddrHi AddrLo ValueHi ValueLo CRCLo CRCHi], verify echo consistency with request.
        /// acceptAltSlaveAddress: when the write changes the slave address, the slave may echo from its new address; that address is then accepted as well.
        /// </summary>
        public static void ParseWriteSingleRegisterResponse(byte slaveAddress, byte[] request, byte[] response, byte? acceptAltSlaveAddress = null)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));
            if (response.Length < 5)
                throw new ModbusException($"Response frame too short (only {response.Length} bytes); frame incomplete.");

            ValidateResponseHeader(slaveAddress, 0x06, response, acceptAltSlaveAddress);
            if (response.Length != 8)
                throw new ModbusException($"0x06 response frame length error (expected 8 bytes, got {response.Length} bytes).");

            VerifyCrc(response);

            // 0x06 response frame is echo of request frame; compare bytes 0..5 (bytes 1..5 when an alternate slave address is accepted)
            if (acceptAltSlaveAddress.HasValue)
            {
                // Byte 0 is skipped because the slave may answer from the alternate address, and
                // ValidateResponseHeader already checked it against both. The function code,
                // address and value must still match.
                for (int i = 1; i < 6; i++)
                {
                    if (request[i] != response[i])
                    {
                        throw new ModbusException("0x06 response frame echo mismatch with request; slave may not have executed write correctly.");
                    }
                }
            }
            else
            {
                for (int i = 0; i < 6; i++)
                {
                    if (request[i] != response[i])
                    {
                        throw new ModbusException("0x06 response frame echo mismatch with request; slave may not have executed write correctly.");
                    }
                }
            }
        }

        /// <summary>
        /// Verify response slave address and function code: exception response handled immediately (maps to user-readable error description).
        /// acceptAltSlaveAddress (see WriteSingleRegister): the response address may equal the request address or this alternate address.
        /// </summary>
        private static void ValidateResponseHeader(byte slaveAddress, byte functionCode, byte[] response, byte? acceptAltSlaveAddress = null)
        {
            // With acceptAltSlaveAddress null, the second test repeats the first, so only the
            // request address passes.
            if (response[0] != slaveAddress && response[0] != (acceptAltSlaveAddress ?? slaveAddress))
            {
                throw new ModbusException(
                    $"Response slave address mismatch: expected {slaveAddress} (0x{slaveAddress:X2})" +
                    (acceptAltSlaveAddress.HasValue ? $" or {acceptAltSlaveAddress.Value} (0x{acceptAltSlaveAddress.Value:X2})" : "") +
                    $", got {response[0]} (0x{response[0]:X2}).");
            }

            byte actualFunctionCode = response[1];
            // An exception reply has the top bit of the function code set, e.g. 0x83 for 0x03. It
            // is thrown as a ModbusException carrying the exception code, which ProbeSlaveExists
            // counts as an answer.
            if (actualFunctionCode == (functionCode | 0x80))
            {
                byte exceptionCode = response.Length >= 3 ? response[2] : (byte)0;
                throw new ModbusException(
                    slaveAddress,
                    exceptionCode,
                    $"Slave {slaveAddress} returned exception response (function code 0x{actualFunctionCode:X2}): {ModbusExceptionCodes.GetDescription(exceptionCode)}");
            }

            if (actualFunctionCode != functionCode)
            {
                throw new ModbusException(
                    $"Response function code mismatch: expected 0x{functionCode:X2}, got 0x{actualFunctionCode:X2}.");
            }
        }

        /// <summary>
        /// [Serialized send-and-receive] Send request frame and block until complete response arrives or timeout.
        /// Note: This goes through _transactionLock; concurrent callers wait until the port is free or the lock wait times out.
        /// pollTimeoutMs is <= 0 to use ReadTimeoutMs.
        /// </summary>
        private byte[] ExecuteTransaction(byte[] request, CancellationToken cancellationToken, int pollTimeoutMs = 0)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                throw new InvalidOperationException("Port not open; please open the port first.");
            }

            // The lock wait uses the longer of the two timeouts plus 3000ms for a transaction
            // already on the bus; with defaults that is 1000 + 3000 = 4000ms. Cancellation also
            // ends the wait, with OperationCanceledException.
            int effectiveReadTimeout = pollTimeoutMs > 0 ? Math.Max(pollTimeoutMs, _readTimeoutMs) : _readTimeoutMs;
            int lockTimeout = effectiveReadTimeout + 3000; // Extra margin for a transaction already in progress on the port
            if (!_transactionLock.Wait(lockTimeout, cancellationToken))
            {
                throw new TimeoutException($"Timed out waiting for port idle ({lockTimeout}ms): port is occupied by another operation; please retry later.");
            }

            try
            {
                // Checked again after acquiring the lock, since the wait may have been long.
                cancellationToken.ThrowIfCancellationRequested();

                // Stale bytes, such as a late reply to an earlier timed-out request, are dropped
                // so they are not parsed as this response.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                // Raised before writing, so a TX entry appears even if Write then throws. Handlers
                // run on this thread while the lock is held, so a slow handler delays every queued
                // transaction.
                RaiseFrameTransferred("TX", ToHex(request));
                _serialPort.Write(request, 0, request.Length);

                // Unlike the lock wait, the receive deadline uses pollTimeoutMs as given, even
                // when it is shorter than ReadTimeoutMs.
                int effectiveTimeout = pollTimeoutMs > 0 ? pollTimeoutMs : _readTimeoutMs;
                int expectedResponseLength;
                // The expected length is taken from the request only to size the wire-time floor
                // below. ReceiveResponse reads the real length from the reply header.
                byte requestFunction = request[1];
                if (requestFunction == 0x03 || requestFunction == 0x04)
                {
                    ushort count = (ushort)((request[4] << 8) | request[5]);
                    expectedResponseLength = 5 + 2 * count; // [slave, function, byteCount, data..., CRC(2)]
                }
                else
                {
                    expectedResponseLength = 8; // Write single register response echoes request frame [slave, function, addr(2), value(2), CRC(2)]
                }

                int bitsPerByte = 11; // Worst case per character: start + 8 data + parity + stop
                // The deadline is never shorter than the time the expected reply needs on the
                // wire. Example: 125 registers at 9600 baud is 255 bytes × 11 bits = 2805 bits,
                // which takes 292.2ms; rounded up to 293 plus 5 gives 298ms.
                int wireReceiveMs = (int)Math.Ceiling(Math.Max(expectedResponseLength, 5) * bitsPerByte * 1000d / _serialPort.BaudRate)
                                    + 5;
                // Environment.TickCount wraps around; ReadOneByte compares by subtraction, which
                // stays correct across the wrap.
                int overallDeadlineTick = Environment.TickCount + Math.Max(effectiveTimeout, wireReceiveMs);

                byte[] response;
                try
                {
                    // request[1] is the function code, used to recognise an exception reply.
                    response = ReceiveResponse(request[1], cancellationToken, overallDeadlineTick);
                }
                catch (TimeoutException ex)
                {
                    // Rethrown as TimeoutException with a wiring checklist and the original
                    // message. The type must stay TimeoutException, because ProbeSlaveExists and
                    // the poll loop treat that type as "no reply".
                    throw new TimeoutException(
                        $"Read timeout: slave {request[0]} did not respond or response incomplete ({ex.Message}). " +
                        "Please check: slave powered on, slave address matches, baud rate/parity consistent, RS485 wiring (A/B) correct.");
                }

                RaiseFrameTransferred("RX", ToHex(response));

                // T3.5 silent interval (3.5 characters of 11 bits) before next TX, so the next request is not joined to the previous response (minimum 2ms).
                System.Threading.Thread.Sleep(Math.Max(2, (int)Math.Ceiling(38500d / _serialPort.BaudRate)));

                // The sleep above runs inside the lock, so no other transaction can transmit
                // before the silent interval ends. 38500 is 3.5 × 11 × 1000: at 9600 baud it gives
                // 5ms, and at 115200 baud it rounds to 1, so the 2ms minimum applies.
                return response;
            }
            finally
            {
                // Released in finally, so a timeout, CRC or IO failure never leaves the port
                // locked.
                _transactionLock.Release();
            }
        }

        /// <summary>
        /// Receive a complete Modbus RTU response frame for requestFunctionCode, reading in slices so cancellation is observed.
        /// The function code in the second byte decides the remaining length:
        ///  - Exception (function code | 0x80): fixed 5 bytes [Slave, FunctionCode|0x80, ExceptionCode, CRCLo, CRCHi]
        ///  - Normal 0x03/0x04: fixed header 3 bytes [Slave, FunctionCode, ByteCount], then read ByteCount bytes+2-byte CRC
        ///  - Normal 0x06: fixed 8 bytes [Slave, 0x06, AddrHi, AddrLo, ValueHi, ValueLo, CRCLo, CRCHi]
        /// deadlineTick uses Environment.TickCount: when a byte has not arrived by the deadline, a TimeoutException is thrown
        /// and handled by the caller's timeout handling (with friendly prompt).
        /// </summary>
        private byte[] ReceiveResponse(byte requestFunctionCode, CancellationToken cancellationToken, int deadlineTick)
        {
            // Read slave address and function code first to determine the remaining length.
            byte[] head = ReadBytes(2, cancellationToken, deadlineTick);
            byte responseFunctionCode = head[1];

            // The exception check comes first, because a code with 0x80 set matches neither normal
            // branch.
            if (responseFunctionCode == (requestFunctionCode | 0x80))
            {
                byte[] rest = ReadBytes(3, cancellationToken, deadlineTick);
                var full = new byte[5];
                head.CopyTo(full, 0);
                rest.CopyTo(full, 2);
                return full;
            }

            // These branches follow the reply's own function code. A reply whose code differs from
            // the request is still read whole here and rejected later by ValidateResponseHeader.
            if (responseFunctionCode == 0x03 ||
                responseFunctionCode == 0x04)
            {
                byte byteCount = ReadOneByte(cancellationToken, deadlineTick);
                // A valid byte count is at most 250 (125 registers). A larger value is rejected
                // before reading, so a corrupt count does not keep the receive waiting for up to
                // 255 more bytes.
                if (byteCount > 250)
                    throw new ModbusException($"Response byte count field invalid: {byteCount}.");

                byte[] data = ReadBytes(byteCount + 2, cancellationToken, deadlineTick);
                // Layout is 3 header bytes, then byteCount data bytes, then 2 CRC bytes, so the
                // length is 5 + byteCount.
                var full = new byte[5 + byteCount];
                head.CopyTo(full, 0);
                full[2] = byteCount;
                data.CopyTo(full, 3);
                return full;
            }

            if (responseFunctionCode == 0x06)
            {
                byte[] rest = ReadBytes(6, cancellationToken, deadlineTick);
                var full = new byte[8];
                head.CopyTo(full, 0);
                rest.CopyTo(full, 2);
                return full;
            }

            // Unread bytes of such a frame stay in the buffer until DiscardInBuffer at the next
            // transaction.
            throw new ModbusException($"Unsupported function code received: 0x{responseFunctionCode:X2}.");
        }

        /// <summary>
        /// Read exactly N bytes one byte at a time.
        /// </summary>
        private byte[] ReadBytes(int count, CancellationToken cancellationToken, int deadlineTick)
        {
            var buf = new byte[count];
            for (int i = 0; i < count; i++)
            {
                buf[i] = ReadOneByte(cancellationToken, deadlineTick);
            }

            return buf;
        }

        /// <summary>
        /// Read one byte in ReadSliceMs (100ms) slices, checking after each slice whether cancellation is requested,
        /// so a cancellation takes effect within at most ReadSliceMs while waiting.
        /// </summary>
        private byte ReadOneByte(CancellationToken cancellationToken, int deadlineTick)
        {
            var buf = new byte[1];

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The subtraction keeps working after TickCount wraps to negative, because int
                // arithmetic is unchecked by default.
                int remaining = deadlineTick - Environment.TickCount;
                if (remaining <= 0)
                {
                    throw new TimeoutException("Response frame not fully received within total time limit");
                }

                // Each Read waits at most one slice, or less near the deadline, so cancellation is
                // seen within ReadSliceMs.
                _serialPort.ReadTimeout = Math.Min(remaining, ReadSliceMs);

                try
                {
                    int n = _serialPort.Read(buf, 0, 1);
                    // A zero-byte read simply loops again.
                    if (n > 0)
                    {
                        return buf[0];
                    }
                }
                catch (TimeoutException)
                {
                    // Slice timed out; the overall deadline is checked at loop top
                }
            }
        }

        private static void VerifyCrc(byte[] frame)
        {
            // The last two bytes are the CRC, low byte first. Frames are at least 5 bytes when
            // this runs, so crcStart is at least 3.
            int crcStart = frame.Length - 2;
            var withoutCrc = new byte[crcStart];
            Array.Copy(frame, withoutCrc, crcStart);

            ushort calculated = Crc16Helper.CalculateCrc16(withoutCrc);
            byte receivedLo = frame[crcStart];
            byte receivedHi = frame[crcStart + 1];
            ushort received = (ushort)((receivedHi << 8) | receivedLo);

            if (calculated != received)
            {
                throw new ModbusCrcException($"CRC check failed: local computed 0x{calculated:X4}, received 0x{received:X4}; frame data corrupt.");
            }
        }

        private static byte[] AppendCrc(byte[] body)
        {
            byte[] crc = Crc16Helper.CalculateCrc16Bytes(body);
            var frame = new byte[body.Length + 2];
            body.CopyTo(frame, 0);
            // Bytes are written in the order CalculateCrc16Bytes returns them; VerifyCrc reads the
            // byte at this position as the low byte.
            frame[body.Length] = crc[0];
            frame[body.Length + 1] = crc[1];
            return frame;
        }

        private static void ValidateSlaveAddress(byte slaveAddress)
        {
            if (slaveAddress < 1 || slaveAddress > 255)
                throw new ArgumentOutOfRangeException(nameof(slaveAddress), "Slave address must be between 1~255");
        }

        /// <summary>
        /// Convert bytes to space-separated uppercase hex (for traffic logs/hex view).
        /// </summary>
        public static string ToHex(byte[] bytes)
        {
            // Null gives an empty string instead of throwing.
            if (bytes == null) return string.Empty;
            var sb = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        private void RaiseFrameTransferred(string direction, string hex)
        {
            // Invoked synchronously. An exception from a handler propagates to the caller of the
            // transaction, and the finally still releases the lock.
            FrameTransferred?.Invoke(direction, hex);
        }

        /// <summary>Release port and lock resources; can be called repeatedly.</summary>
        public void Dispose()
        {
            // Later calls return at once, so the lock is never disposed twice.
            if (_disposed) return;
            _disposed = true;

            Close();
            // The port is closed before the lock is disposed.
            _transactionLock.Dispose();
        }
    }
}
