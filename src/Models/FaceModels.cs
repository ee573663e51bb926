/*
 * Turns the data of parsed SI-M1 packets into typed results, and builds outgoing parameter bytes.
 * FaceReply.FromPacket and FaceNote.FromPacket first split a REPLY or NOTE packet into its leading
 * id bytes and a copied tail. The result classes then read that tail with BigEndianByteReader, so
 * multi-byte fields are big-endian, and a tail that is too short throws InvalidOperationException
 * wherever a read requires bytes. FaceVerifyResult and FaceAutoVerifyResult share one verify
 * layout through ApplyPayload. The transfer-session classes are plain mutable holders whose
 * completeness is derived from their length fields.
 */
using System;
using System.Collections.Generic;
using Evtebex.SIM1.Face.Protocol;
using UnityEngine;

namespace Evtebex.SIM1.Face.Models
{
    /// <summary>REPLY contains Mid, Result, then command specific data.</summary>
    public sealed class FaceReply
    {
        public FaceCommandId Mid;
        public FaceResultCode ResultCode;
        public byte[] Data = Array.Empty<byte>();
        public bool Success => ResultCode == FaceResultCode.Success;

        /// <summary>
        /// Splits the packet data as [Mid][Result][rest]. For data {0x12, 0x00, 0xAA} this gives
        /// Mid 0x12, ResultCode 0 and Data {0xAA}. A null packet, or data shorter than two bytes,
        /// throws ArgumentException.
        /// </summary>
        public static FaceReply FromPacket(FacePacket packet)
        {
            if (packet == null || packet.Data.Length < 2) throw new ArgumentException("Invalid REPLY packet.");
            byte[] data = new byte[Math.Max(0, packet.Data.Length - 2)];
            // The tail is copied, so the reply shares no array with the packet; a two-byte packet
            // leaves Data empty.
            if (data.Length > 0) Buffer.BlockCopy(packet.Data, 2, data, 0, data.Length);
            return new FaceReply { Mid = (FaceCommandId)packet.Data[0], ResultCode = (FaceResultCode)packet.Data[1], Data = data };
        }
    }

    /// <summary>NOTE contains Nid followed by note-specific data.</summary>
    public sealed class FaceNote
    {
        public FaceNoteId Nid;
        public byte[] Data = Array.Empty<byte>();

        /// <summary>
        /// Same split as FaceReply but with a single id byte, so a one-byte packet yields an empty
        /// Data array.
        /// </summary>
        public static FaceNote FromPacket(FacePacket packet)
        {
            if (packet == null || packet.Data.Length < 1) throw new ArgumentException("Invalid NOTE packet.");
            byte[] data = new byte[Math.Max(0, packet.Data.Length - 1)];
            if (data.Length > 0) Buffer.BlockCopy(packet.Data, 1, data, 0, data.Length);
            return new FaceNote { Nid = (FaceNoteId)packet.Data[0], Data = data };
        }
    }

    /// <summary>Face state and rectangle/pose note.</summary>
    public sealed class FaceFaceStateNote
    {
        public FaceStateCode State;
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;
        public short Yaw;
        public short Pitch;
        public short Roll;

        /// <summary>
        /// Reads eight big-endian 16-bit fields in order, state first, so the note data needs at
        /// least 16 bytes or the reader throws InvalidOperationException. Values above 0x7FFF come
        /// out negative; for example, 0xFF 0xFE reads as -2.
        /// </summary>
        public static FaceFaceStateNote FromNote(FaceNote note)
        {
            var reader = new BigEndianByteReader(note.Data);
            return new FaceFaceStateNote
            {
                State = (FaceStateCode)reader.ReadInt16(),
                Left = reader.ReadInt16(),
                Top = reader.ReadInt16(),
                Right = reader.ReadInt16(),
                Bottom = reader.ReadInt16(),
                Yaw = reader.ReadInt16(),
                Pitch = reader.ReadInt16(),
                Roll = reader.ReadInt16(),
            };
        }
    }

    public sealed class FaceUserInfo
    {
        public int UserId;
        public string UserName;
        public bool IsAdmin;

        /// <summary>
        /// The layout is a two-byte big-endian id, then up to UserNameSize name bytes, then an
        /// optional admin byte where any nonzero value means true. A shorter name field is accepted
        /// because the name length is clamped to what remains. Fewer than two bytes throws.
        /// </summary>
        public static FaceUserInfo FromPayload(byte[] payload)
        {
            var reader = new BigEndianByteReader(payload);
            ushort id = reader.ReadUInt16();
            string name = reader.ReadFixedString(Math.Min(FaceModuleConstants.UserNameSize, reader.Remaining));
            bool admin = reader.Remaining > 0 && reader.ReadByte() != 0;
            return new FaceUserInfo { UserId = id, UserName = name, IsAdmin = admin };
        }
    }

    public sealed class FaceEnrollResult
    {
        public bool Success;
        public FaceResultCode ResultCode;
        public int UserId;
        public FaceDirection Direction;
    }

    public sealed class FaceVerifyResult
    {
        public bool Success;
        public FaceResultCode ResultCode;
        public int UserId;
        public string UserName;
        public bool IsAdmin;
        public byte UnlockStatus;

        /// <summary>
        /// A null reply counts as a failure with UnknownReason. The payload is parsed only on
        /// success, so a failed reply leaves UserId 0, UserName null and UnlockStatus 0.
        /// </summary>
        public static FaceVerifyResult FromReply(FaceReply reply)
        {
            var result = new FaceVerifyResult
            {
                Success = reply != null && reply.Success,
                ResultCode = reply != null ? reply.ResultCode : FaceResultCode.UnknownReason,
            };

            if (reply == null || !reply.Success) return result;
            ApplyPayload(result, reply.Data);

            return result;
        }

        /// <summary>
        /// Uses the same layout as FaceUserInfo plus an optional trailing unlock-status byte. With
        /// fewer than two bytes the result is left untouched instead of throwing. Missing admin or
        /// unlock bytes read as false and 0.
        /// </summary>
        internal static void ApplyPayload(FaceVerifyResult result, byte[] data)
        {
            if (result == null || data == null || data.Length < 2) return;
            var reader = new BigEndianByteReader(data);
            result.UserId = reader.ReadUInt16();
            result.UserName = reader.ReadFixedString(Math.Min(FaceModuleConstants.UserNameSize, reader.Remaining));
            result.IsAdmin = reader.Remaining > 0 && reader.ReadByte() != 0;
            result.UnlockStatus = reader.Remaining > 0 ? reader.ReadByte() : (byte)0;
        }
    }

    public sealed class FaceAutoVerifyResult
    {
        public bool Success;
        public FaceResultCode ResultCode;
        public FaceVerifyResult VerifyResult = new FaceVerifyResult();

        /// <summary>
        /// A note's data is [Result][verify payload]. Defaults are set first, so an empty or null
        /// note returns a failure with UnknownReason in both the outer and the inner result.
        /// </summary>
        public static FaceAutoVerifyResult FromNote(FaceNote note)
        {
            var result = new FaceAutoVerifyResult
            {
                Success = false,
                ResultCode = FaceResultCode.UnknownReason,
                VerifyResult = new FaceVerifyResult { ResultCode = FaceResultCode.UnknownReason },
            };

            if (note == null || note.Data == null || note.Data.Length == 0) return result;

            result.ResultCode = (FaceResultCode)note.Data[0];
            result.Success = result.ResultCode == FaceResultCode.Success;
            result.VerifyResult.Success = result.Success;
            result.VerifyResult.ResultCode = result.ResultCode;

            // The payload after the result byte is applied whether or not the result is success,
            // so a failed note can still carry a user id.
            if (note.Data.Length > 1)
            {
                byte[] payload = new byte[note.Data.Length - 1];
                Buffer.BlockCopy(note.Data, 1, payload, 0, payload.Length);
                FaceVerifyResult.ApplyPayload(result.VerifyResult, payload);
            }

            return result;
        }
    }

    public sealed class FaceAutoVerifyControlResult
    {
        public bool Success;
        public FaceResultCode ResultCode;
        public bool Enabled;
        public FaceReply Reply;

        /// <summary>
        /// Enabled echoes the caller's argument and is not read from the reply; the reply itself is
        /// kept whole in Reply.
        /// </summary>
        public static FaceAutoVerifyControlResult FromReply(FaceReply reply, bool enabled)
        {
            return new FaceAutoVerifyControlResult
            {
                Success = reply != null && reply.Success,
                ResultCode = reply != null ? reply.ResultCode : FaceResultCode.UnknownReason,
                Enabled = enabled,
                Reply = reply,
            };
        }
    }

    public sealed class UsbUvcParameters
    {
        public byte UsbType;
        public byte BitrateMbps;
        public byte MjpgQuality;
        public bool Mirror;
        public bool Rotate180;

        /// <summary>
        /// Produces four bytes: type, bitrate, quality, and a flag byte where bit 0 is Mirror and
        /// bit 1 is Rotate180. Both flags set gives 0x03.
        /// </summary>
        public byte[] ToPayload()
        {
            byte flags = 0;
            if (Mirror) flags |= 0x01;
            if (Rotate180) flags |= 0x02;
            return new[] { UsbType, BitrateMbps, MjpgQuality, flags };
        }

        /// <summary>
        /// Every byte is optional, so a short payload yields zeros for the missing fields and both
        /// flags false instead of throwing.
        /// </summary>
        public static UsbUvcParameters FromPayload(byte[] payload)
        {
            var reader = new BigEndianByteReader(payload);
            var parameters = new UsbUvcParameters
            {
                UsbType = reader.Remaining > 0 ? reader.ReadByte() : (byte)0,
                BitrateMbps = reader.Remaining > 0 ? reader.ReadByte() : (byte)0,
                MjpgQuality = reader.Remaining > 0 ? reader.ReadByte() : (byte)0,
            };
            byte flags = reader.Remaining > 0 ? reader.ReadByte() : (byte)0;
            parameters.Mirror = (flags & 0x01) != 0;
            parameters.Rotate180 = (flags & 0x02) != 0;
            return parameters;
        }
    }

    public sealed class FaceImageTransferSession
    {
        public FaceCommandId CommandId;
        public int ExpectedLength;
        public int ReceivedLength;
        public int NextSeq;
        public List<byte> Buffer = new List<byte>();
        /// <summary>
        /// An ExpectedLength of zero or less never counts as complete, so the expected length must
        /// be set before received chunks can finish the session.
        /// </summary>
        public bool IsComplete => ExpectedLength > 0 && ReceivedLength >= ExpectedLength;
        /// <summary>
        /// Returns a new array holding a copy of the accumulated bytes.
        /// </summary>
        public byte[] ToArray() => Buffer.ToArray();
    }

    public sealed class FaceFeatureTransferSession
    {
        public FeatureType FeatureType;
        public int ExpectedLength;
        public int ReceivedLength;
        public int NextSeq;
        public List<byte> Buffer = new List<byte>();
        /// <summary>
        /// Same completeness rule as FaceImageTransferSession.
        /// </summary>
        public bool IsComplete => ExpectedLength > 0 && ReceivedLength >= ExpectedLength;
        public byte[] ToArray() => Buffer.ToArray();
    }

    public sealed class FaceImageResult
    {
        public FaceResultCode ResultCode;
        public int UserId;
        public byte[] Bytes = Array.Empty<byte>();
        public Texture2D Texture;
        public bool Success => ResultCode == FaceResultCode.Success;
    }

    public sealed class FaceFirmwareProgress
    {
        public FaceResultCode ResultCode;
        public byte Percent;
    }

    /// <summary>
    /// Exposes the result code given at construction next to the message; the code cannot be
    /// changed afterward.
    /// </summary>
    public sealed class FaceCommandException : Exception
    {
        public FaceResultCode ResultCode { get; private set; }

        public FaceCommandException(FaceResultCode resultCode, string message)
            : base(message)
        {
            ResultCode = resultCode;
        }
    }
}
