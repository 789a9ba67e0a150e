/*
 * Checks PollTarget's per-slave state: read results kept one per function code and start address,
 * field lookup that keeps function codes apart, the last accepted slave address text, and
 * bit-field selections rebuilt from the chosen predefined command.
 */
using System.Collections.Generic;
using InsulationResistanceOnlineMonitor.ViewModels;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class PollTargetTests
    {
        /// <summary>
        /// Each field is named by the name plus its address, for example "new7" for address 7, so a
        /// test can tell which upsert a field came from.
        /// </summary>
        private static ResultGroup Group(byte functionCode, ushort start, string name, params ushort[] addresses)
        {
            var fields = new List<ResultField>();
            foreach (var a in addresses) fields.Add(new ResultField { Name = name + a, Address = a });
            return new ResultGroup { FunctionCode = functionCode, StartAddress = start, RegisterCount = addresses.Length, Fields = fields };
        }

        [Fact]
        public void ResultsAreKeptOnePerCommandAndFound()
        {
            var target = new PollTarget();
            target.UpsertResult(Group(4, 0, "old", 0, 7));
            target.UpsertResult(Group(3, 0, "holding", 0));
            // Same function code 4 and start 0 as the first group, so this replaces it in place:
            // the count stays 2 and index 0 now holds "new" fields.
            target.UpsertResult(Group(4, 0, "new", 0, 7));

            Assert.Equal(2, target.Results.Count);
            Assert.Equal("new0", target.Results[0].Fields[0].Name);
            Assert.Equal("new7", target.FindField(4, 7).Name);
            Assert.Equal("holding0", target.FindField(3, 0).Name);
            // Function 3 has only address 0 here, so 3/7 finds nothing even though 4/7 exists.
            Assert.Null(target.FindField(3, 7));

            // MakeKey(3, 0) names the group by function code and start address, so only the
            // holding-register group is marked failed.
            target.MarkResultFailed(ResultGroup.MakeKey(3, 0));
            Assert.False(target.Results[0].IsFailed);
            Assert.True(target.Results[1].IsFailed);

            target.ClearResults();
            Assert.False(target.HasResults);
        }

        [Fact]
        public void FirstAddressCountsAsAcceptedUntilMarked()
        {
            // The value set in the initializer counts as accepted; the change to "4" is not
            // accepted until MarkSlaveTextAccepted.
            var target = new PollTarget { SlaveText = "3" };
            target.SlaveText = "4";
            Assert.Equal("3", target.LastAcceptedSlaveText);
            target.MarkSlaveTextAccepted();
            Assert.Equal("4", target.LastAcceptedSlaveText);
        }

        [Fact]
        public void SelectedCommandGivesOneSelectionPerSegment()
        {
            var command = new CommandDefinition { FunctionCode = 6, WriteMode = WriteDataMode.MaskBits };
            command.BitFieldSegments.Add(new BitFieldSegment { StartBit = 0, BitCount = 2, Options = { new BitOption(3, "Three"), new BitOption(1, "One") } });
            command.BitFieldSegments.Add(new BitFieldSegment { StartBit = 4, BitCount = 4 });
            var profile = new DeviceProfile();
            profile.PredefinedCommands.Add(command);
            var target = new PollTarget { Profile = profile, SelectedPredefinedCommand = command };

            // There is one selection per segment. The first starts at its first option's value, 3,
            // not the smallest; the segment without options starts at 0.
            Assert.Equal(new[] { 3, 0 }, new[] { target.CurrentBitFieldSelections[0].SelectedFieldValue, target.CurrentBitFieldSelections[1].SelectedFieldValue });

            // Assigning another profile clears the selected command and its selections.
            target.Profile = new DeviceProfile();
            Assert.Null(target.SelectedPredefinedCommand);
            Assert.Empty(target.CurrentBitFieldSelections);
        }
    }
}
