/*
 * Simulates the face module in memory, with no hardware attached. Send parses the outgoing bytes
 * into packets, and HandleCommand turns each one into replies and spontaneous notes. It also
 * updates a small user store made of an ordered id list and a name/admin table keyed by id. Every
 * response is framed by FacePacketBuilder and queued with a frame delay, and Tick hands at most
 * one queued packet per call to RaiseBytesReceived. Open must come before Send, because Send
 * throws while closed. Close discards undelivered packets but keeps the users.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Transport
{
    /// <summary>
    /// In-memory transport that synthesizes the SIM1 Face Module's responses,
    /// for development without hardware. Commands without a dedicated reply
    /// return a minimal Success reply.
    /// </summary>
    public sealed class MockFaceModuleTransport : FaceModuleTransportBase
    {
        // 1x1 RGBA PNG, sent as the mock snapshot image.
        private static readonly byte[] TinyPng = new byte[]
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
            0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x06, 0x00, 0x00, 0x00, 0x1F, 0x15, 0xC4,
            0x89, 0x00, 0x00, 0x00, 0x0A, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0xF8, 0xCF, 0xC0, 0x00,
            0x00, 0x04, 0x00, 0x01, 0x05, 0xFE, 0x02, 0xFE, 0xA7, 0x69, 0x81, 0x1D, 0x00, 0x00, 0x00, 0x00,
            0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82,
        };

        private static byte[] BuildFeatureTemplate()
        {
            // Byte i holds i modulo 256, so byte 300 holds 44; ReadFeature streams this buffer
            // back in chunks.
            byte[] t = new byte[512];
            for (int i = 0; i < t.Length; i++) t[i] = (byte)(i & 0xFF);
            return t;
        }

        private static readonly byte[] FeatureTemplate = BuildFeatureTemplate();

        /// <summary>
        /// A FIFO of framed packets. Tick only counts down and delivers the head entry.
        /// </summary>
        private readonly Queue<PendingResponse> _responses = new Queue<PendingResponse>();
        /// <summary>
        /// Holds ids in the order they were added and feeds the GetAllUserId payloads. _userTable
        /// separately holds the name and admin flag per id.
        /// </summary>
        private readonly List<int> _users = new List<int>();
        private readonly Dictionary<int, MockUser> _userTable = new Dictionary<int, MockUser>();
        /// <summary>
        /// Starts at 0, so the first enroll after construction gets id 0. Each Enroll, and each
        /// enroll-with-data init packet without an explicit id, takes the next value.
        /// </summary>
        private int _nextUserId;
        /// <summary>
        /// The id reported back by continuation chunks of the most recent enroll-with-data upload.
        /// </summary>
        private int _uploadUserId;
        private bool _isOpen;

        public override bool IsOpen => _isOpen;

        /// <summary>Frames the queued responses are delayed by.</summary>
        public int ResponseDelayFrames { get; set; }

        /// <summary>Raw bytes of the most recently sent command packet.</summary>
        public byte[] LastSentBytes { get; private set; }

        public override void Open()
        {
            _isOpen = true;
            EnsureSeedUsers();
            // The Ready note sits in the queue like any reply, so the client sees it only after
            // Tick runs. Reopening queues it again.
            EnqueueResponse((byte)FaceMessageType.Note, new[] { (byte)FaceNoteId.Ready }); // spontaneous SM_READY
        }

        public override void Close()
        {
            _isOpen = false;
            // The user list and table are left intact, so a reopen sees the same enrolled users.
            _responses.Clear();
        }

        public override void Send(byte[] bytes)
        {
            if (!IsOpen) throw new InvalidOperationException("Mock transport is not open.");
            LastSentBytes = bytes;

            // A new parser is created per call, so each Send is parsed on its own.
            FacePacketParser parser = new FacePacketParser();
            List<FacePacket> packets = parser.Push(bytes);
            // Several packets in one Send are handled in order, and their responses queue in that
            // order.
            for (int i = 0; i < packets.Count; i++) HandleCommand(packets[i]);
        }

        public override void Tick()
        {
            if (_responses.Count == 0) return;
            PendingResponse head = _responses.Peek();
            // Only the head counts down. With a delay of 3 and two queued packets, the first is
            // delivered on tick 3. The second then starts from 3 and is delivered on tick 6.
            if (head.FramesRemaining > 0)
            {
                head.FramesRemaining--;
                // A delay of 1 reaches 0 here and is delivered on the same tick, just like a delay
                // of 0.
                if (head.FramesRemaining > 0) return;
            }

            PendingResponse ready = _responses.Dequeue();
            RaiseBytesReceived(ready.Bytes);
        }

        /// <summary>
        /// Queues a spontaneous packet. Public so a test harness can trigger
        /// module push events manually.
        /// </summary>
        public void PushIncomingPacket(byte msgId, byte[] data)
        {
            // Framed and delayed exactly like a command response, using the current
            // ResponseDelayFrames.
            EnqueueResponse(msgId, data);
        }

        private void HandleCommand(FacePacket packet)
        {
            // Ids not listed below fall to the default case and still get an empty Success reply.
            FaceCommandId cmd = (FaceCommandId)packet.MsgId;
            switch (cmd)
            {
                // These commands are acknowledged with an empty tail and change no mock state.
                case FaceCommandId.Reset:
                case FaceCommandId.FaceReset:
                case FaceCommandId.InitEncryption:
                case FaceCommandId.SetReleaseEncKey:
                case FaceCommandId.SetDebugEncKey:
                case FaceCommandId.SetUsbUvcParameters:
                case FaceCommandId.SetFaceLocationDisplay:
                case FaceCommandId.RgbLevel:
                case FaceCommandId.UpgradeFirmware:
                case FaceCommandId.DuplicateCheck:
                case FaceCommandId.DemoMode:
                    Reply(cmd, FaceResultCode.Success, Array.Empty<byte>());
                    break;
                case FaceCommandId.Enroll:
                case FaceCommandId.EnrollSingle:
                case FaceCommandId.EnrollIntegrated:
                case FaceCommandId.EnrollSnapFaceImage:
                    HandleEnroll(packet, cmd);
                    break;
                case FaceCommandId.EnrollWithPhoto:
                case FaceCommandId.EnrollWithPhotoAndId:
                case FaceCommandId.WriteFeature:
                    HandleEnrollWithData(packet, cmd);
                    break;
                case FaceCommandId.Verify:
                    HandleVerify();
                    break;
                case FaceCommandId.GetAllUserId:
                case FaceCommandId.GetAllUserId2:
                    Reply(cmd, FaceResultCode.Success, BuildAllUserIdsPayload(cmd == FaceCommandId.GetAllUserId2));
                    break;
                case FaceCommandId.GetUserInfo:
                    HandleGetUserInfo(packet);
                    break;
                case FaceCommandId.DeleteUser:
                    if (packet.Data.Length >= 2)
                    {
                        // The id is big-endian, so bytes 0x01, 0x02 give 258. Shorter data skips
                        // the removal but still gets a Success reply.
                        int deletedId = (packet.Data[0] << 8) | packet.Data[1];
                        _users.Remove(deletedId);
                        _userTable.Remove(deletedId);
                    }
                    Reply(cmd, FaceResultCode.Success, Array.Empty<byte>());
                    break;
                case FaceCommandId.DeleteAll:
                    // This also removes the seeded ids 1 and 2 from the table. They return only
                    // through EnsureSeedUsers on the next Open.
                    _users.Clear();
                    _userTable.Clear();
                    Reply(cmd, FaceResultCode.Success, Array.Empty<byte>());
                    break;
                case FaceCommandId.GetVersion:
                    Reply(cmd, FaceResultCode.Success, Encoding.ASCII.GetBytes("MOCK-2.63"));
                    break;
                case FaceCommandId.GetSn:
                    // The serial is 8 characters padded with 24 spaces, giving 32 ASCII bytes.
                    Reply(cmd, FaceResultCode.Success, Encoding.ASCII.GetBytes("M1MOCK01" + new string(' ', 24)));
                    break;
                case FaceCommandId.GetStatus:
                    Reply(cmd, FaceResultCode.Success, new[] { (byte)FaceModuleStatus.Standby });
                    break;
                case FaceCommandId.ScanQrCode:
                    // Push the string back as a (preceded) spontaneous packet too.
                    EnqueueResponse((byte)FaceMessageType.Note, Concat(new[] { (byte)FaceNoteId.QrData }, Encoding.ASCII.GetBytes("MOCK-QR-CODE")));
                    // The QR note was queued first, so the client receives it before this reply.
                    Reply(cmd, FaceResultCode.Success, Encoding.ASCII.GetBytes("MOCK-QR-CODE"));
                    break;
                case FaceCommandId.SnapUploadImage:
                case FaceCommandId.SnapUploadFaceImage:
                case FaceCommandId.SnapUploadLargeImage:
                    // The reply carries a 4-byte length. Only SnapUploadFaceImage appends a 2-byte
                    // value of 1, because a trailer of 0 is omitted. The image chunks that follow
                    // reuse the command id as their message id.
                    Reply(cmd, FaceResultCode.Success, BuildLengthPayload(TinyPng.Length, cmd == FaceCommandId.SnapUploadFaceImage ? 1 : 0));
                    SendChunked((byte)cmd, TinyPng, FaceModuleConstants.ImageUploadPacketSize);
                    break;
                case FaceCommandId.ReadUsbUvcParameters:
                    // USB type 32, bitrate 8 Mbps, MJPG quality 80, no mirror or rotation
                    Reply(cmd, FaceResultCode.Success, new byte[] { 0x20, 0x08, 0x50, 0x00 });
                    break;
                case FaceCommandId.ReadFeature:
                    // DataLen(4) = template length, then the template in 246-byte packets.
                    Reply(cmd, FaceResultCode.Success, BuildLengthPayload(FeatureTemplate.Length, 0));
                    // The last chunk carries whatever remains of the 512 bytes after full-size
                    // chunks.
                    SendChunked((byte)cmd, FeatureTemplate, FaceModuleConstants.FeaturePacketSize);
                    break;
                default:
                    Reply(cmd, FaceResultCode.Success, Array.Empty<byte>());
                    break;
            }
        }

        private void HandleEnroll(FacePacket packet, FaceCommandId cmd)
        {
            // Post-increment: the id returned is the counter's value before this enroll.
            int userId = _nextUserId++;
            _users.Add(userId);
            // The name is read from byte 1 onward and admin is taken from byte 0 being non-zero.
            // Empty data gives an empty name and a non-admin user.
            _userTable[userId] = new MockUser
            {
                Name = ParseNameFromProtocolData(packet.Data, 1),
                Admin = packet.Data.Length != 0 && packet.Data[0] != 0,
            };
            // The FaceState note is queued before the reply, so it arrives first.
            PushFaceStateNote();
            Reply(cmd, FaceResultCode.Success, new byte[] { (byte)(userId >> 8), (byte)(userId & 0xFF), 0x01 });
        }

        private void HandleEnrollWithData(FacePacket packet, FaceCommandId cmd)
        {
            // Data packets carry their chunk index (1, 2, ...) where the init packet has 0, 0.
            if (packet.Data.Length >= 2 && (packet.Data[0] | packet.Data[1]) != 0)
            {
                Reply(cmd, FaceResultCode.Success, BuildReply(_uploadUserId));
                return;
            }

            int userId;
            // Only EnrollWithPhotoAndId with at least 4 bytes takes its id from bytes 2–3, so
            // 0x00, 0x07 there gives 7. Every other case allocates a new id.
            if (cmd != FaceCommandId.EnrollWithPhotoAndId || packet.Data.Length < 4) userId = _nextUserId++;
            else userId = (packet.Data[2] << 8) | packet.Data[3];
            // A client-supplied id that already exists is not listed twice, but its table entry is
            // overwritten below.
            if (!_users.Contains(userId)) _users.Add(userId);
            _uploadUserId = userId;
            _userTable[userId] = new MockUser { Name = ParseEnrollNameFromPacket(packet.Data, cmd), Admin = false };
            Reply(cmd, FaceResultCode.Success, BuildReply(userId));
        }

        private void EnsureSeedUsers()
        {
            // The seeds are added only when absent, so an existing entry under id 1 or 2 is kept.
            // They go into the table only, not _users, so GetAllUserId does not list them.
            if (!_userTable.ContainsKey(1)) _userTable[1] = new MockUser { Name = "MockUser", Admin = false };
            if (!_userTable.ContainsKey(2)) _userTable[2] = new MockUser { Name = "MockAdmin", Admin = true };
        }

        /// <summary>
        /// Ids missing from the table give an empty name, and IsAdminOf likewise gives false.
        /// </summary>
        private string NameOf(int userId) => _userTable.TryGetValue(userId, out MockUser u) ? u.Name : string.Empty;

        private bool IsAdminOf(int userId) => _userTable.TryGetValue(userId, out MockUser u) && u.Admin;

        private static string ParseNameFromProtocolData(byte[] data, int offset)
        {
            if (data == null || data.Length <= offset) return string.Empty;
            // Copies at most UserNameSize bytes, fewer when the packet ends sooner.
            int maxLen = Math.Min(FaceModuleConstants.UserNameSize, data.Length - offset);
            byte[] nameBytes = new byte[maxLen];
            Buffer.BlockCopy(data, offset, nameBytes, 0, maxLen);
            return FaceProtocolEncoding.DecodeUserName(nameBytes);
        }

        private static string ParseEnrollNameFromPacket(byte[] data, FaceCommandId cmd)
        {
            if (data == null) return string.Empty;
            // The name is length-prefixed, with its length byte at offset 3 for WriteFeature, 9
            // for EnrollWithPhotoAndId and 7 otherwise. With 12 data bytes, offset 7 and a length
            // byte of 10, nameLen is min(10, 4) = 4.
            int offset = cmd == FaceCommandId.WriteFeature ? 3 : 7;
            if (cmd == FaceCommandId.EnrollWithPhotoAndId) offset = 9;
            if (data.Length <= offset) return string.Empty;
            int nameLen = Math.Min(data[offset], data.Length - offset - 1);
            byte[] n = new byte[nameLen];
            Buffer.BlockCopy(data, offset + 1, n, 0, nameLen);
            return FaceProtocolEncoding.DecodeUserName(n);
        }

        private void HandleVerify()
        {
            PushFaceStateNote();
            // Always reports user 1 as "MockUser", non-admin, with trailer 1, whatever the table
            // holds.
            Reply(FaceCommandId.Verify, FaceResultCode.Success, BuildUserTail(1, "MockUser", false, 1));
        }

        private void HandleGetUserInfo(FacePacket packet)
        {
            // Falls back to user 1 when the request carries fewer than two bytes.
            int userId = packet.Data.Length >= 2 ? (packet.Data[0] << 8) | packet.Data[1] : 1;
            Reply(FaceCommandId.GetUserInfo, FaceResultCode.Success, BuildUserTail(userId, NameOf(userId), IsAdminOf(userId)));
        }

        // Spontaneous FaceState note followed by eight zeroed 16-bit fields.
        private void PushFaceStateNote()
        {
            // Gives 17 bytes in total: the note id followed by sixteen zeros.
            List<byte> d = new List<byte> { (byte)FaceNoteId.FaceState };
            for (int i = 0; i < 8; i++)
            {
                d.Add(0x00);
                d.Add(0x00);
            }
            EnqueueResponse((byte)FaceMessageType.Note, d.ToArray());
        }

        private byte[] BuildUserTail(int userId, string name, bool admin, byte trailer = 0)
        {
            List<byte> d = new List<byte>();
            d.Add((byte)(userId >> 8));
            d.Add((byte)(userId & 0xFF));
            d.AddRange(FaceProtocolEncoding.FixedUserName(name));
            d.Add(admin ? (byte)0x01 : (byte)0x00);
            // The trailer is written only when non-zero, so GetUserInfo tails end at the admin
            // byte.
            if (trailer != 0) d.Add(trailer);
            return d.ToArray();
        }

        private byte[] BuildAllUserIdsPayload(bool twoByteNumber)
        {
            List<byte> d = new List<byte>();
            // The two-byte count keeps large totals intact. The one-byte form keeps only the low 8
            // bits, so 300 users report 44, while all 300 ids are still written.
            if (twoByteNumber)
            {
                d.Add((byte)(_users.Count >> 8));
                d.Add((byte)(_users.Count & 0xFF));
            }
            else
            {
                d.Add((byte)_users.Count);
            }
            for (int i = 0; i < _users.Count; i++)
            {
                d.Add((byte)(_users[i] >> 8));
                d.Add((byte)(_users[i] & 0xFF));
            }
            return d.ToArray();
        }

        private void Reply(FaceCommandId cmd, FaceResultCode result, byte[] tail)
        {
            // The reply payload is the command id, then the result code, then the tail, sent under
            // the Reply message type.
            EnqueueResponse((byte)FaceMessageType.Reply, Concat(new byte[] { (byte)cmd, (byte)result }, tail));
        }

        private void EnqueueResponse(byte msgId, byte[] data)
        {
            _responses.Enqueue(new PendingResponse
            {
                Bytes = FacePacketBuilder.Build(msgId, data),
                FramesRemaining = Math.Max(0, ResponseDelayFrames),
            });
        }

        private void SendChunked(byte msgId, byte[] payload, int chunkSize)
        {
            int offset = 0;
            // An empty payload queues no packets at all.
            while (offset < payload.Length)
            {
                int chunkLen = Math.Min(chunkSize, payload.Length - offset);
                byte[] packetData = new byte[chunkLen];
                Buffer.BlockCopy(payload, offset, packetData, 0, chunkLen);
                EnqueueResponse(msgId, packetData);
                offset += chunkLen;
            }
        }

        private byte[] BuildLengthPayload(int length, int trailer)
        {
            List<byte> d = new List<byte>();
            FaceProtocolEncoding.AddUInt32(d, (uint)length);
            if (trailer > 0) FaceProtocolEncoding.AddUInt16(d, trailer);
            return d.ToArray();
        }

        private byte[] BuildReply(int userId)
        {
            return new byte[] { (byte)(userId >> 8), (byte)(userId & 0xFF), 0x01 };
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            // A null tail is treated as empty rather than failing in BlockCopy.
            if (b == null) b = Array.Empty<byte>();
            byte[] r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        private sealed class MockUser
        {
            public string Name;
            public bool Admin;
        }

        /// <summary>
        /// This is a class because Tick decrements FramesRemaining on the object returned by Peek.
        /// With a struct, that decrement would only change a copy.
        /// </summary>
        private sealed class PendingResponse
        {
            public byte[] Bytes;
            public int FramesRemaining;
        }
    }
}
