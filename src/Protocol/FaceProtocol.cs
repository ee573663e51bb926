/*
 * Implements the SI-M1 serial framing and the byte-level encodings used inside frames.
 * FacePacketBuilder writes each outgoing frame as two sync bytes, a message id, a big-endian
 * 16-bit data size, the data and an XOR checksum. Incoming bytes are pushed into a
 * FacePacketParser, which buffers across calls and returns only frames whose checksum matches.
 * Payloads are then read with BigEndianByteReader and written with the FaceProtocolEncoding
 * helpers. Those helpers also handle UTF-8 user names bounded by a byte limit, and map result and
 * face-state codes to Chinese display text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Evtebex.SIM1.Face.Protocol
{
    public sealed class FacePacket
    {
        public byte MsgId { get; private set; }
        public ushort Size { get; private set; }
        public byte[] Data { get; private set; }
        public byte Checksum { get; private set; }
        public bool IsValid { get; private set; }

        /// <summary>
        /// Null data is replaced with an empty array, so Data.Length can be read without a null
        /// check.
        /// </summary>
        public FacePacket(byte msgId, ushort size, byte[] data, byte checksum, bool isValid)
        {
            MsgId = msgId;
            Size = size;
            Data = data ?? Array.Empty<byte>();
            Checksum = checksum;
            IsValid = isValid;
        }
    }

    public static class FacePacketBuilder
    {
        public static byte[] Build(FaceCommandId commandId, byte[] data = null)
        {
            return Build((byte)commandId, data);
        }

        /// <summary>
        /// The size is written big-endian right after the message id, then the data from
        /// HeaderLength on, with the checksum as the final byte. Data over 65535 bytes is rejected
        /// because the size field has only 16 bits.
        /// </summary>
        public static byte[] Build(byte msgId, byte[] data = null)
        {
            data = data ?? Array.Empty<byte>();
            if (data.Length > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(data), "SI-M1 packet data cannot exceed 65535 bytes.");

            ushort size = (ushort)data.Length;
            var bytes = new byte[FaceModuleConstants.HeaderLength + data.Length + FaceModuleConstants.ChecksumLength];
            bytes[0] = FaceModuleConstants.SyncWordHigh;
            bytes[1] = FaceModuleConstants.SyncWordLow;
            bytes[2] = msgId;
            bytes[3] = (byte)(size >> 8);
            bytes[4] = (byte)(size & 0xff);
            Buffer.BlockCopy(data, 0, bytes, FaceModuleConstants.HeaderLength, data.Length);
            bytes[bytes.Length - 1] = CalculateChecksum(msgId, size, data);
            return bytes;
        }

        /// <summary>
        /// XOR of the message id, both size bytes and every data byte; the sync bytes are not
        /// included. For id 0x12, size 2 and data {0x01, 0x03}: 0x12^0x00^0x02 = 0x10, then ^0x01 =
        /// 0x11, then ^0x03 = 0x12.
        /// </summary>
        public static byte CalculateChecksum(byte msgId, ushort size, byte[] data)
        {
            byte checksum = (byte)(msgId ^ (byte)(size >> 8) ^ (byte)(size & 0xff));
            if (data == null) return checksum;
            for (int i = 0; i < data.Length; i++) checksum ^= data[i];
            return checksum;
        }
    }

    /// <summary>
    /// Holds incoming bytes between Push calls, so a frame split over several reads is returned
    /// once its last byte arrives. It has no locking, so Push and Reset must not run concurrently.
    /// </summary>
    public sealed class FacePacketParser
    {
        private readonly List<byte> _buffer = new List<byte>(1024);

        /// <summary>
        /// Discards all buffered bytes, including any partially received frame.
        /// </summary>
        public void Reset()
        {
            _buffer.Clear();
        }

        /// <summary>
        /// Appends the bytes and returns every complete valid frame now in the buffer, possibly
        /// none. Empty or null input returns an empty list without scanning.
        /// </summary>
        public List<FacePacket> Push(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return new List<FacePacket>();
            _buffer.AddRange(bytes);
            return DrainPackets();
        }

        /// <summary>
        /// Each pass aligns the buffer to the next sync pair. It then waits for more bytes, drops
        /// one byte to resynchronise, or emits a frame and removes it. Bytes of an incomplete frame
        /// stay at the front for the next Push.
        /// </summary>
        private List<FacePacket> DrainPackets()
        {
            var packets = new List<FacePacket>();
            while (true)
            {
                int start = FindHeader();
                if (start < 0)
                {
                    // With no sync pair anywhere, no byte except possibly the last can start a
                    // frame, so the buffer is emptied apart from that byte.
                    KeepTrailingHeaderStart();
                    break;
                }
                if (start > 0) _buffer.RemoveRange(0, start);
                // The header has not fully arrived yet; the aligned bytes are kept for the next
                // Push.
                if (_buffer.Count < FaceModuleConstants.HeaderLength) break;

                byte msgId = _buffer[2];
                ushort size = (ushort)((_buffer[3] << 8) | _buffer[4]);
                int packetLength = FaceModuleConstants.HeaderLength + size + FaceModuleConstants.ChecksumLength;
                // A size field that would make the frame exceed MaxPacketSize is treated as a
                // false sync match. Dropping only the first byte lets the scan still find a real
                // header inside the skipped region.
                if (packetLength > FaceModuleConstants.MaxPacketSize)
                {
                    _buffer.RemoveAt(0);
                    continue;
                }
                // Waits for the rest of the frame.
                if (_buffer.Count < packetLength) break;

                var data = new byte[size];
                if (size > 0) _buffer.CopyTo(FaceModuleConstants.HeaderLength, data, 0, size);
                byte received = _buffer[packetLength - 1];
                byte calculated = FacePacketBuilder.CalculateChecksum(msgId, size, data);
                if (received == calculated)
                {
                    packets.Add(new FacePacket(msgId, size, data, received, true));
                    _buffer.RemoveRange(0, packetLength);
                }
                else
                {
                    // Keep scanning one byte to re-synchronise after corruption.
                    _buffer.RemoveAt(0);
                }
            }
            return packets;
        }

        /// <summary>
        /// Returns the index of the first SyncWordHigh immediately followed by SyncWordLow, or -1.
        /// A buffer of fewer than two bytes always gives -1.
        /// </summary>
        private int FindHeader()
        {
            for (int i = 0; i < _buffer.Count - 1; i++)
            {
                if (_buffer[i] == FaceModuleConstants.SyncWordHigh && _buffer[i + 1] == FaceModuleConstants.SyncWordLow)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Keeps a trailing SyncWordHigh because its SyncWordLow may arrive in the next Push;
        /// without this, a header split across two reads would be lost.
        /// </summary>
        private void KeepTrailingHeaderStart()
        {
            bool keepLast = _buffer.Count > 0 && _buffer[_buffer.Count - 1] == FaceModuleConstants.SyncWordHigh;
            _buffer.Clear();
            if (keepLast) _buffer.Add(FaceModuleConstants.SyncWordHigh);
        }
    }

    /// <summary>
    /// Sequential big-endian reader over a byte array. Every read checks the remaining length first
    /// and throws InvalidOperationException rather than reading past the end. A null array behaves
    /// as an empty one.
    /// </summary>
    public sealed class BigEndianByteReader
    {
        private readonly byte[] _buffer;

        public int Position { get; private set; }
        public int Remaining => _buffer.Length - Position;

        public BigEndianByteReader(byte[] data, int offset = 0)
        {
            _buffer = data ?? Array.Empty<byte>();
            // Negative offsets are clamped to zero.
            Position = Math.Max(0, offset);
        }

        public byte ReadByte()
        {
            Require(1);
            return _buffer[Position++];
        }

        public ushort ReadUInt16()
        {
            Require(2);
            // High byte first, so 0x01, 0x2C reads as 300.
            ushort value = (ushort)((_buffer[Position] << 8) | _buffer[Position + 1]);
            Position += 2;
            return value;
        }

        public short ReadInt16()
        {
            // Reinterprets the unsigned value, so 0xFFFE becomes -2.
            return (short)ReadUInt16();
        }

        public uint ReadUInt32()
        {
            Require(4);
            uint value = ((uint)_buffer[Position] << 24)
                | ((uint)_buffer[Position + 1] << 16)
                | ((uint)_buffer[Position + 2] << 8)
                | _buffer[Position + 3];
            Position += 4;
            return value;
        }

        public byte[] ReadBytes(int length)
        {
            Require(length);
            var result = new byte[length];
            Buffer.BlockCopy(_buffer, Position, result, 0, length);
            Position += length;
            return result;
        }

        public string ReadFixedString(int length)
        {
            // The length is clamped to what remains, so asking for more than is left reads the
            // rest instead of throwing.
            var bytes = ReadBytes(Math.Min(length, Remaining));
            return FaceProtocolEncoding.DecodeUserName(bytes);
        }

        private void Require(int length)
        {
            if (length < 0 || Remaining < length)
                throw new InvalidOperationException("Not enough bytes in SI-M1 payload.");
        }
    }

    public static class FaceProtocolEncoding
    {
        /// <summary>
        /// Emits no byte-order mark and does not throw on invalid data.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, false);

        /// <summary>
        /// Writes two bytes big-endian, so 300 becomes 0x01, 0x2C. Values outside 0–65535 throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static byte[] UserId(int userId)
        {
            if (userId < 0 || userId > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(userId));
            return new[] { (byte)(userId >> 8), (byte)(userId & 0xff) };
        }

        /// <summary>
        /// Always returns exactly UserNameSize bytes: the name encoded within that limit and padded
        /// with zeros. A null or empty name gives an all-zero field.
        /// </summary>
        public static byte[] FixedUserName(string userName)
        {
            var result = new byte[FaceModuleConstants.UserNameSize];
            if (string.IsNullOrEmpty(userName)) return result;
            var bytes = EncodeUserName(userName, FaceModuleConstants.UserNameSize);
            Buffer.BlockCopy(bytes, 0, result, 0, Math.Min(result.Length, bytes.Length));
            return result;
        }

        /// <summary>
        /// Stops at the first zero byte, then trims trailing zero and space bytes. So
        /// {'T','o','m',0,0} and {'T','o','m',' '} both decode to "Tom".
        /// </summary>
        public static string DecodeUserName(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;
            int length = Array.IndexOf(bytes, (byte)0);
            if (length < 0) length = bytes.Length;
            while (length > 0 && (bytes[length - 1] == 0 || bytes[length - 1] == 0x20)) length--;
            return length <= 0 ? string.Empty : Utf8.GetString(bytes, 0, length);
        }

        public static int GetUserNameByteCount(string userName)
        {
            return string.IsNullOrEmpty(userName) ? 0 : Utf8.GetByteCount(userName);
        }

        /// <summary>
        /// Returns the full UTF-8 encoding when it fits. Otherwise it removes one UTF-16 character
        /// at a time from the end and re-measures. For three Chinese characters of 3 bytes each and
        /// maxBytes 4, the 9-byte and 6-byte prefixes are rejected and the 3-byte, one-character
        /// prefix is returned.
        /// </summary>
        public static byte[] EncodeUserName(string userName, int maxBytes)
        {
            if (string.IsNullOrEmpty(userName) || maxBytes <= 0) return Array.Empty<byte>();

            var bytes = Utf8.GetBytes(userName);
            if (bytes.Length <= maxBytes) return bytes;

            // The device limit is expressed in UTF-8 bytes, not characters. Cut on a
            // code-point boundary so a Chinese name never becomes a malformed byte tail.
            int characterCount = userName.Length;
            while (characterCount > 0)
            {
                characterCount--;
                var candidate = userName.Substring(0, characterCount);
                if (Utf8.GetByteCount(candidate) <= maxBytes) return Utf8.GetBytes(candidate);
            }
            // Reached when not even the first character fits within maxBytes.
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Writes a one-byte length followed by the name bytes. The name is cut to at most 255
        /// bytes so its length fits in that byte.
        /// </summary>
        public static void AddVariableUserName(List<byte> payload, string userName)
        {
            var bytes = EncodeUserName(userName, byte.MaxValue);
            payload.Add((byte)bytes.Length);
            payload.AddRange(bytes);
        }

        /// <summary>
        /// Writes the low 16 bits big-endian; any higher bits of value are dropped without a check.
        /// </summary>
        public static void AddUInt16(List<byte> bytes, int value)
        {
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)(value & 0xff));
        }

        public static void AddUInt32(List<byte> bytes, uint value)
        {
            bytes.Add((byte)(value >> 24));
            bytes.Add((byte)(value >> 16));
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)(value & 0xff));
        }

        /// <summary>
        /// Maps each known result code to Chinese text. Any other value yields a fallback message
        /// ending in its numeric byte value.
        /// </summary>
        public static string ResultMessage(FaceResultCode code)
        {
            switch (code)
            {
                case FaceResultCode.Success: return "成功";
                case FaceResultCode.Rejected: return "模组拒绝命令";
                case FaceResultCode.Aborted: return "操作已终止";
                case FaceResultCode.CameraOpenFailed: return "相机打开失败";
                case FaceResultCode.UnknownReason: return "未知错误";
                case FaceResultCode.InvalidParam: return "参数无效";
                case FaceResultCode.NoMemory: return "内存不足";
                case FaceResultCode.UnknownUser: return "没有已录入用户";
                case FaceResultCode.MaxUser: return "超过最大用户数量";
                case FaceResultCode.FaceEnrolled: return "人脸已录入";
                case FaceResultCode.LivenessCheckFailed: return "活体检测失败";
                case FaceResultCode.Timeout: return "操作超时";
                case FaceResultCode.AuthorizationFailed: return "授权失败";
                case FaceResultCode.ReadFileFailed: return "读文件失败";
                case FaceResultCode.WriteFileFailed: return "写文件失败";
                case FaceResultCode.NoEncrypt: return "通信未加密";
                case FaceResultCode.NoRgbImage: return "RGB 图像未就绪";
                case FaceResultCode.JpgPhotoTooLarge: return "JPG 照片过大";
                case FaceResultCode.JpgPhotoTooSmall: return "JPG 照片过小";
                case FaceResultCode.DetectQr: return "识别过程中检测到二维码";
                default: return "未知结果码: " + (byte)code;
            }
        }

        /// <summary>
        /// Same pattern for face-state codes; unknown values are shown as their 16-bit number.
        /// </summary>
        public static string FaceStateMessage(FaceStateCode code)
        {
            switch (code)
            {
                case FaceStateCode.Normal: return "人脸正常";
                case FaceStateCode.NoFace: return "未检测到人脸";
                case FaceStateCode.TooUp: return "请向下移动，脸部太靠近上边沿";
                case FaceStateCode.TooDown: return "请向上移动，脸部太靠近下边沿";
                case FaceStateCode.TooLeft: return "请向右移动，脸部太靠近左边沿";
                case FaceStateCode.TooRight: return "请向左移动，脸部太靠近右边沿";
                case FaceStateCode.Far: return "请靠近摄像头";
                case FaceStateCode.Close: return "请远离摄像头";
                case FaceStateCode.EyebrowOcclusion: return "眉毛遮挡";
                case FaceStateCode.EyeOcclusion: return "眼睛遮挡";
                case FaceStateCode.FaceOcclusion: return "脸部遮挡";
                case FaceStateCode.DirectionError: return "录入方向错误";
                case FaceStateCode.EyeCloseStatusOpenEye: return "闭眼检测中发现睁眼";
                case FaceStateCode.EyeCloseStatus: return "当前为闭眼状态";
                case FaceStateCode.EyeCloseUnknownStatus: return "无法判定睁闭眼状态";
                case FaceStateCode.PalmDetected: return "检测到手掌信息";
                default: return "未知人脸状态: " + (short)code;
            }
        }
    }
}
