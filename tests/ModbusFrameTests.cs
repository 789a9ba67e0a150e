/*
 * Tests the RTU framing in ModbusRtuService and Crc16Helper with no serial port: building request
 * frames, the CRC, and parsing replies. A reply must match the request's slave, function and
 * register count, or for a write echo the request itself.
 */
using System;
using InsulationResistanceOnlineMonitor.Communication;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class ModbusFrameTests
    {
        /// <summary>
        /// Appends the two CRC bytes in the order CalculateCrc16Bytes returns them, which is wire
        /// order, so the frame parses as a slave reply.
        /// </summary>
        private static byte[] WithCrc(params byte[] body)
        {
            var crc = Crc16Helper.CalculateCrc16Bytes(body);
            var frame = new byte[body.Length + 2];
            body.CopyTo(frame, 0);
            frame[body.Length] = crc[0];
            frame[body.Length + 1] = crc[1];
            return frame;
        }

        [Fact]
        public void Crc16MatchesCheckValueAndRealFrame()
        {
            Assert.True(Crc16Helper.SelfTest());
            // 0x4B37 is the well-known CRC-16/MODBUS check value for the ASCII digits 1 to 9.
            Assert.Equal(0x4B37, Crc16Helper.CalculateCrc16(System.Text.Encoding.ASCII.GetBytes("123456789")));
            // Read one holding register at 0 from slave 1: the CRC goes on the wire as 84 0A.
            Assert.Equal("01 03 00 00 00 01 84 0A", ModbusRtuService.ToHex(ModbusRtuService.BuildReadHoldingRegistersFrame(1, 0, 1)));
        }

        [Fact]
        public void ReadReplyIsParsedToBigEndianValues()
        {
            // Slave 7, function 4, byte count 4, then two registers high byte first: 12 34 gives
            // 0x1234 and 00 05 gives 5.
            var reply = WithCrc(0x07, 0x04, 0x04, 0x12, 0x34, 0x00, 0x05);
            Assert.Equal(new ushort[] { 0x1234, 5 }, ModbusRtuService.ParseReadInputRegistersResponse(7, reply, 2));
        }

        [Fact]
        public void FaultyReadRepliesAreRefused()
        {
            // Function byte 0x83 is function 3 with the high bit set, a Modbus exception reply
            // whose next byte, 2, is the exception code.
            var exception = Assert.Throws<ModbusException>(() =>
                ModbusRtuService.ParseReadHoldingRegistersResponse(1, WithCrc(0x01, 0x83, 0x02), 1));
            Assert.Equal(2, exception.ExceptionCode);
            Assert.Equal(1, exception.SlaveAddress);
            Assert.Contains("Illegal Data Address", exception.Message);

            var corrupt = WithCrc(0x01, 0x03, 0x02, 0x00, 0x2A);
            // Flipping a data byte after the CRC was computed must be reported as
            // ModbusCrcException, not as a plain ModbusException.
            corrupt[4] ^= 0xFF;
            Assert.Throws<ModbusCrcException>(() => ModbusRtuService.ParseReadHoldingRegistersResponse(1, corrupt, 1));

            // A reply from another slave, or for another count, is not this request's reply.
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseReadHoldingRegistersResponse(2, WithCrc(0x01, 0x03, 0x02, 0x00, 0x2A), 1));
            // The byte count 2 carries one register, but two were requested.
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseReadHoldingRegistersResponse(1, WithCrc(0x01, 0x03, 0x02, 0x00, 0x2A), 2));
        }

        [Fact]
        public void WriteEchoMustMatchTheRequest()
        {
            var request = ModbusRtuService.BuildWriteSingleRegisterFrame(1, 0x0010, 0x0005);
            // An echo identical to the request passes without throwing.
            ModbusRtuService.ParseWriteSingleRegisterResponse(1, request, (byte[])request.Clone());

            var otherValue = ModbusRtuService.BuildWriteSingleRegisterFrame(1, 0x0010, 0x0006);
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseWriteSingleRegisterResponse(1, request, otherValue));

            // An address change: the slave echoes from its new address 5.
            var addressWrite = ModbusRtuService.BuildWriteSingleRegisterFrame(1, 0x0100, 5);
            var echoFromNew = WithCrc(0x05, 0x06, 0x01, 0x00, 0x00, 0x05);
            Assert.Throws<ModbusException>(() => ModbusRtuService.ParseWriteSingleRegisterResponse(1, addressWrite, echoFromNew));
            // The optional last argument names the slave address the echo is expected from; with
            // 5, the echo from the new address is accepted.
            ModbusRtuService.ParseWriteSingleRegisterResponse(1, addressWrite, echoFromNew, 5);
        }
    }
}
