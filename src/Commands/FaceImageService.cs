/*
 * Captures images from the module and enrolls users from photos. Each snap method goes through
 * ReadImageCommandAsync, which registers a session keyed by command id in m_Sessions before
 * sending. This lets OnDataPacketReceived, hooked up in the constructor, append incoming packets
 * whose message id matches. The read then takes the expected length and an optional user id from
 * the reply, polls until the transfer completes or 20 s pass, and decodes the bytes into a Unity
 * Texture2D. The enroll methods build a header with BuildEnrollPhotoInitPayload and send the photo
 * in PhotoRegisterMtu-sized chunks, parsing the reply as an enroll result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using UnityEngine;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceImageService : FaceServiceBase
    {
        private const int MaxDataBytesPerPacket = FaceModuleConstants.PhotoRegisterMtu;
        private const int BulkTimeoutMilliseconds = 10000;

        /// <summary>
        /// Holds one session per command id; issuing the same command again replaces that command's
        /// earlier session.
        /// </summary>
        private readonly Dictionary<FaceCommandId, FaceImageTransferSession> m_Sessions = new Dictionary<FaceCommandId, FaceImageTransferSession>();

        public FaceImageService(FaceCommandService commandService)
            : base(commandService)
        {
            commandService.OnDataPacketReceived += OnDataPacketReceived;
        }

        public async Task<FaceImageResult> SnapUploadImageAsync()
        {
            return await ReadImageCommandAsync(FaceCommandId.SnapUploadImage, null);
        }

        public async Task<FaceImageResult> SnapUploadFaceImageAsync()
        {
            return await ReadImageCommandAsync(FaceCommandId.SnapUploadFaceImage, null);
        }

        public async Task<FaceImageResult> SnapUploadLargeImageAsync(ImageDpi dpi)
        {
            // Only the large snap sends a payload, the DPI as one byte; the other snaps send none.
            return await ReadImageCommandAsync(FaceCommandId.SnapUploadLargeImage, new[] { (byte)dpi });
        }

        public async Task<FaceEnrollResult> EnrollWithPhotoAsync(
            byte[] photoBytes,
            BioType type,
            string userName = null,
            bool duplicateCheck = true,
            Action<int, int> onProgress = null)
        {
            byte[] initPayload = BuildEnrollPhotoInitPayload(photoBytes, type, userName, duplicateCheck, null);
            FaceReply reply = await CommandService.SendChunkedCommandAllowFailureAsync(
                FaceCommandId.EnrollWithPhoto,
                initPayload,
                photoBytes,
                MaxDataBytesPerPacket,
                onProgress,
                BulkTimeoutMilliseconds);

            return ParseEnroll(reply);
        }

        public async Task<FaceEnrollResult> EnrollWithPhotoAndIdAsync(
            int userId,
            byte[] photoBytes,
            BioType type,
            string userName = null,
            bool duplicateCheck = true,
            Action<int, int> onProgress = null)
        {
            // Same flow as EnrollWithPhotoAsync, except the user id is inserted into the header
            // after the two leading zero bytes.
            byte[] initPayload = BuildEnrollPhotoInitPayload(photoBytes, type, userName, duplicateCheck, userId);
            FaceReply reply = await CommandService.SendChunkedCommandAllowFailureAsync(
                FaceCommandId.EnrollWithPhotoAndId,
                initPayload,
                photoBytes,
                MaxDataBytesPerPacket,
                onProgress,
                BulkTimeoutMilliseconds);

            return ParseEnroll(reply);
        }

        private async Task<FaceImageResult> ReadImageCommandAsync(FaceCommandId command, byte[] payload)
        {
            FaceImageTransferSession session = new FaceImageTransferSession
            {
                CommandId = command,
                NextSeq = 1
            };
            m_Sessions[command] = session;

            FaceReply reply = await CommandService.SendCommandAllowFailureAsync(command, payload, 20000);
            FaceImageResult result = new FaceImageResult { ResultCode = reply.ResultCode };
            // A failed reply yields a result carrying only ResultCode, and the session registered
            // above is left in m_Sessions.
            if (!reply.Success)
            {
                return result;
            }

            // Reply bytes 0–3 are the big-endian image length and bytes 4–5 the user id; for
            // example, 00 00 10 00 00 07 gives ExpectedLength 4096 and UserId 7.
            if (reply.Data.Length >= 4)
            {
                BigEndianByteReader reader = new BigEndianByteReader(reply.Data, 0);
                session.ExpectedLength = (int)reader.ReadUInt32();
            }

            if (reply.Data.Length >= 6)
            {
                BigEndianByteReader reader = new BigEndianByteReader(reply.Data, 4);
                result.UserId = reader.ReadUInt16();
            }

            // With no expected length the wait is skipped, and the bytes are taken only if the
            // session already reports complete.
            if (session.ExpectedLength > 0)
            {
                await WaitForTransferAsync(session, 20000);
            }

            // The session is removed only after a complete transfer; an incomplete one stays
            // registered under its command id.
            if (m_Sessions.TryGetValue(command, out session) && session.IsComplete)
            {
                result.Bytes = session.ToArray();
                result.Texture = ToTexture(result.Bytes);
                m_Sessions.Remove(command);
            }

            return result;
        }

        private static async Task WaitForTransferAsync(FaceImageTransferSession session, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!session.IsComplete && DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }
        }

        private void OnDataPacketReceived(FacePacket packet)
        {
            // The message id is read directly as a command id, so data packets must carry the id
            // of the command that requested them.
            FaceCommandId command = (FaceCommandId)packet.MsgId;
            if (!m_Sessions.TryGetValue(command, out FaceImageTransferSession session))
            {
                return;
            }

            session.Buffer.AddRange(packet.Data);
            session.ReceivedLength += packet.Data.Length;
            session.NextSeq++;
        }

        private static Texture2D ToTexture(byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            // The 2x2 size is only a starting size; Unity's LoadImage resizes the texture to the
            // decoded image and returns false when decoding fails, which yields null here.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            return texture.LoadImage(imageBytes) ? texture : null;
        }

        private static byte[] BuildEnrollPhotoInitPayload(
            byte[] photoBytes,
            BioType type,
            string userName,
            bool duplicateCheck,
            int? userId)
        {
            // A null photo is treated as zero bytes, so the header encodes a length of 0.
            photoBytes = photoBytes ?? Array.Empty<byte>();
            List<byte> payload = new List<byte>();
            // Layout is two zero bytes, the optional user id, the photo length via AddUInt32, the
            // type byte, the optional name, and then the duplicate-check flag.
            payload.Add(0);
            payload.Add(0);
            if (userId.HasValue)
            {
                FaceProtocolEncoding.AddUInt16(payload, userId.Value);
            }

            FaceProtocolEncoding.AddUInt32(payload, (uint)photoBytes.Length);
            payload.Add((byte)type);
            if (!string.IsNullOrEmpty(userName))
            {
                FaceProtocolEncoding.AddVariableUserName(payload, userName);
            }

            // The flag is inverted: 0 means check for duplicates and 1 means skip the check.
            payload.Add((byte)(duplicateCheck ? 0 : 1));
            return payload.ToArray();
        }
    }
}
