/*
 * Reads the shipped device-types.default.json with DataContractJsonSerializer and checks the
 * built-in profile it holds: a fixed id, not editable, function codes 3, 4 and 6, reading and
 * alarm registers saved to history, one poll read covering both, and an address-change command
 * aimed at the register MonitorSlave uses for its address.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using InsulationResistanceOnlineMonitor.ViewModels;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class DeviceTypeFileTests
    {
        [Fact]
        public void ShippedFileHoldsTheBuiltInType()
        {
            DeviceTypeStore store;
            // The file is opened from AppContext.BaseDirectory, so it must be copied next to the
            // test assembly; if it is missing, File.OpenRead throws before any assert runs.
            using (var stream = File.OpenRead(Path.Combine(System.AppContext.BaseDirectory, "device-types.default.json")))
                store = (DeviceTypeStore)new DataContractJsonSerializer(typeof(DeviceTypeStore)).ReadObject(stream);

            var profile = Assert.Single(store.Profiles);
            Assert.Equal("9f2f548b7ab441e48d4c59630ef91558", profile.ProfileId);
            Assert.False(profile.IsEditable);
            Assert.Equal(new byte[] { 3, 4, 6 }, profile.SupportedFunctionCodes);

            var reading = profile.FindRegister(4, 0x0000);
            Assert.Equal(ValueMode.BitField, reading.ValueMode);
            Assert.True(reading.SaveHistory);
            Assert.Equal(1.0, reading.BitFields[0].ScaleFactor);
            // The last bit field of input register 0 maps raw value 2 to the text GΩ.
            Assert.Equal("GΩ", reading.BitFields.Last().FormatValue(2));
            var alarm = profile.FindRegister(4, 0x0007);
            Assert.True(alarm.SaveHistory);
            string text;
            Assert.True(alarm.TryGetMappedText(1, out text));
            Assert.Equal("Alarm", text);

            // One poll read carries both registers that the built-in judgments look at.
            var poll = Assert.Single(profile.PollCommands);
            Assert.Equal(4, poll.FunctionCode);
            // With StartAddress 0, a count of at least 8 reaches address 7. One read therefore
            // covers register 0x0000 and the alarm register 0x0007, and the upper bound 125 keeps
            // the read within a single request.
            Assert.InRange(poll.RegisterCount, 8, 125);
            Assert.Equal(0, poll.StartAddress);

            var modify = Assert.Single(profile.PredefinedCommands, c => c.SpecialType == SpecialCommandType.ModifySlaveAddress);
            Assert.Equal(6, modify.FunctionCode);
            Assert.Equal(WriteDataMode.UserInput, modify.WriteMode);
            Assert.Equal(1, modify.UserInputMin);
            Assert.Equal(255, modify.UserInputMax);
            // This ties the shipped command to the register that MonitorSlave answers address
            // reads and writes on.
            Assert.Equal(InsulationResistanceOnlineMonitor.Stubs.MonitorSlave.AddressRegister, modify.StartAddress);
        }
    }
}
