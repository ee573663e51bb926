using System;
using System.Linq;
using System.Text;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Xunit;

namespace Evtebex.SIM1.Face.Tests
{
    public class ProtocolCodecTests
    {
        [Fact]
        public void Build_FramesDataWithSizeAndXorChecksum()
        {
            Assert.Equal(new byte[] { 0xEF, 0xAA, 0x30, 0, 0, 0x30 }, FacePacketBuilder.Build(FaceCommandId.GetVersion));
            Assert.Equal(new byte[] { 0xEF, 0xAA, 0x20, 0, 2, 0x01, 0x02, 0x20 ^ 2 ^ 1 ^ 2 }, FacePacketBuilder.Build(FaceCommandId.DeleteUser, FaceProtocolEncoding.UserId(0x0102)));
        }

        [Fact]
        public void Parser_JoinsSplitInput_AndResyncsAfterGarbageAndBadChecksums()
        {
            var parser = new FacePacketParser();
            byte[] reply = FacePacketBuilder.Build((byte)FaceMessageType.Reply, new byte[] { (byte)FaceCommandId.GetVersion, 0, (byte)'V' });
            Assert.Empty(parser.Push(reply.Take(4).ToArray()));
            FacePacket packet = Assert.Single(parser.Push(reply.Skip(4).ToArray()));
            FaceReply parsed = FaceReply.FromPacket(packet);
            Assert.Equal((FaceCommandId.GetVersion, true, "V"), (parsed.Mid, parsed.Success, Encoding.ASCII.GetString(parsed.Data)));

            byte[] corrupt = FacePacketBuilder.Build(1, new byte[] { 0, 1 });
            corrupt[corrupt.Length - 1] ^= 0xFF;
            byte[] note = FacePacketBuilder.Build(1, new byte[] { (byte)FaceNoteId.Ready });
            byte[] stream = new byte[] { 0x11, 0xEF, 0x22 }.Concat(corrupt).Concat(note).Concat(new byte[] { 0x33, 0xEF }).ToArray();
            Assert.Equal(FaceNoteId.Ready, FaceNote.FromPacket(Assert.Single(parser.Push(stream))).Nid);
            // A header byte at the end of one push is kept for the next.
            Assert.Single(parser.Push(note.Skip(1).ToArray()));
            Assert.Throws<ArgumentException>(() => FaceReply.FromPacket(new FacePacket(0, 1, new byte[1], 0, true)));
        }

        [Fact]
        public void BigEndianReader_ReadsInOrder_AndFailsPastTheEnd()
        {
            var reader = new BigEndianByteReader(new byte[] { 0x12, 0x34, 0xFF, 0xFE, 0x01, 0x02, 0x03, 0x04 });
            Assert.Equal(0x1234, reader.ReadUInt16());
            Assert.Equal(-2, reader.ReadInt16());
            Assert.Equal(0x01020304u, reader.ReadUInt32());
            Assert.Throws<InvalidOperationException>(() => reader.ReadByte());
        }

        [Fact]
        public void UserNames_OverThirtyTwoUtf8Bytes_AreCutOnACharacterBoundary()
        {
            byte[] fixedName = FaceProtocolEncoding.FixedUserName("张三李四王五赵六钱七孙八");
            Assert.Equal(32, fixedName.Length);
            Assert.Equal(new byte[2], fixedName.Skip(30));
            Assert.Equal("张三李四王五赵六钱七", FaceProtocolEncoding.DecodeUserName(fixedName));
            Assert.Equal("Bob", FaceProtocolEncoding.DecodeUserName(Encoding.UTF8.GetBytes("Bob  \0\0")));
        }
    }
}
