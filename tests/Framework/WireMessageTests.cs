/*
 * Tests the binary wire-message format and the disk queue of wire messages. MakeResults sets every
 * uid, an ASTM blob and one named parameter, so a round trip can compare each field.
 * xWireParseState collects bytes in pieces through AppendData, and TryParseHeader reports false
 * until enough have arrived. xWireMessageBase.Deserialize then reads the message from the same
 * state and leaves any following bytes for the next parse.
 */
using System;
using System.IO;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Framework
{
    public class WireMessageTests
    {
        static xwmResults MakeResults()
        {
            var xwm = new xwmResults
            {
                SendingEntityUidType = kvKey.DeviceUID,
                SendingEntityUid = Guid.NewGuid(),
                RecipientEntityUid = Guid.NewGuid(),
                SourceDeviceUid = Guid.NewGuid(),
                BlobType = kvKey.ASTM,
                BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1\rL|1\r"),
            };
            // A named parameter set through the indexer, which comes back in Params.
            xwm["sample"] = "S-17";
            return xwm;
        }

        [Fact]
        public void ResultsSentInPiecesAreReadBackWhole()
        {
            var sent = MakeResults();
            byte[] frame = sent.Serialize();
            // A heartbeat follows the results in the same buffer.
            byte[] two = frame.Concat(new xwmHeartbeat().Serialize()).ToArray();

            var ps = new xWireParseState();
            // Seven bytes are not enough, so the first TryParseHeader fails.
            ps.AppendData(new PacketBuffer(two, 0, 7, true));
            Assert.False(ps.TryParseHeader());
            ps.AppendData(new PacketBuffer(two, 7, two.Length - 7, true));
            Assert.True(ps.TryParseHeader());
            Assert.Equal(kvMessageType.Results, ps.MessageType);

            var got = Assert.IsType<xwmResults>(xWireMessageBase.Deserialize(ps));
            Assert.Equal(sent.MessageUid, got.MessageUid);
            Assert.Equal(sent.SendingEntityUid, got.SendingEntityUid);
            Assert.Equal(sent.RecipientEntityUid, got.RecipientEntityUid);
            Assert.Equal(sent.SourceDeviceUid, got.SourceDeviceUid);
            Assert.Equal(kvKey.ASTM, got.BlobType);
            Assert.Equal(sent.BinaryBlob, got.BinaryBlob);
            Assert.Equal("S-17", got.Params["sample"]);

            // The message after it stays for the next parse.
            Assert.True(ps.TryParseHeader());
            Assert.IsType<xwmHeartbeat>(xWireMessageBase.Deserialize(ps));
            // Once both messages are read, no bytes are left to parse.
            Assert.False(ps.TryParseHeader());
        }

        [Fact]
        public void AFieldOfAnotherTypeIsRefused()
        {
            byte[] frame = new xwmLogout { FacilityUid = 3 }.Serialize();
            // The Int32 value fills the last four bytes, so the byte five from the end is
            // overwritten with the String tag.
            frame[frame.Length - 5] = (byte)kvDataType.String;   // the tag of FacilityUid
            var ex = Assert.ThrowsAny<Exception>(() => xWireMessageBase.Deserialize(kvMessageType.Logout, new PacketBuffer(frame, 5, false)));
            Assert.Contains("Expected data type Int32", ex.Message);
        }

        [Fact]
        public void QueuedMessagesSurviveReopen()
        {
            string path = Path.Combine(TestDb.NewDir(), "DataServer-queue.db");
            var queue = new DiskBackedSyncList<xWireMessageBase>(null, path);
            var first = MakeResults();
            queue.Add(first);
            queue.Add(new xwmHeartbeat());
            queue.Add(new xwmLogout { FacilityUid = 9 });
            // The heartbeat is removed before reopening, so only results and logout remain.
            queue.Remove(queue[1]);

            var reopened = new DiskBackedSyncList<xWireMessageBase>(null, path);
            reopened.ReadFromDisk();
            Assert.Equal(2, reopened.Count);
            // Entries come back in the order they were added. Next yields the results message, and
            // Peek then shows the logout.
            var results = Assert.IsType<xwmResults>(reopened.Next());
            Assert.Equal(first.MessageUid, results.MessageUid);
            Assert.Equal(first.BinaryBlob, results.BinaryBlob);
            Assert.Equal(9, Assert.IsType<xwmLogout>(reopened.Peek()).FacilityUid);

            // After RemoveOldest(0), a third list on the same file finds it empty.
            reopened.RemoveOldest(0);
            var again = new DiskBackedSyncList<xWireMessageBase>(null, path);
            again.ReadFromDisk();
            Assert.True(again.isEmpty);
        }
    }
}
