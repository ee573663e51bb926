/*
 * Reads and writes face feature data. ReadFeatureAsync stores a transfer session in m_Session
 * before sending ReadFeature. Data packets from the command service, subscribed to in the
 * constructor, are then appended to that session by OnDataPacketReceived while the read polls for
 * completion for up to 10 s. WriteFeatureAsync sends a small header plus the feature bytes in
 * chunks and parses the reply as an enroll result. Only one read session is held, and each new
 * read replaces it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceFeatureService : FaceServiceBase
    {
        private const int MaxDataBytesPerPacket = FaceModuleConstants.FeaturePacketSize;
        private const int BulkTimeoutMilliseconds = 10000;
        /// <summary>
        /// Incoming data packets belong to a feature read only when their message id equals the
        /// ReadFeature command id.
        /// </summary>
        private const byte DataPacketMsgId = (byte)FaceCommandId.ReadFeature;

        private FaceFeatureTransferSession m_Session;

        public FaceFeatureService(FaceCommandService commandService)
            : base(commandService)
        {
            commandService.OnDataPacketReceived += OnDataPacketReceived;
        }

        public async Task<byte[]> ReadFeatureAsync(int userId, FeatureType type)
        {
            // Header is two zero bytes, the user id written by AddUInt16, then the feature type
            // byte.
            List<byte> payload = new List<byte>();
            payload.Add(0);
            payload.Add(0);
            FaceProtocolEncoding.AddUInt16(payload, userId);
            payload.Add((byte)type);
            // The session must exist before the command is sent, so packets that arrive while the
            // command is still in flight are not dropped.
            m_Session = new FaceFeatureTransferSession
            {
                FeatureType = type,
                NextSeq = 1
            };

            FaceReply reply = await CommandService.SendCommandAsync(FaceCommandId.ReadFeature, payload.ToArray(), BulkTimeoutMilliseconds);
            BigEndianByteReader reader = new BigEndianByteReader(reply.Data, 0);
            // The first four reply bytes give the total length to expect; a shorter reply leaves
            // ExpectedLength at 0.
            m_Session.ExpectedLength = reader.Remaining >= 4 ? (int)reader.ReadUInt32() : 0;

            await WaitForTransferAsync(m_Session, BulkTimeoutMilliseconds);
            // On timeout an empty array is returned, never partial data.
            return m_Session.IsComplete ? m_Session.ToArray() : Array.Empty<byte>();
        }

        private static async Task WaitForTransferAsync(FaceFeatureTransferSession session, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Polls every 20 ms against a UTC deadline, returning early once the session reports
            // complete.
            while (!session.IsComplete && DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }
        }

        public async Task<FaceEnrollResult> WriteFeatureAsync(
            byte[] featureBytes,
            FeatureType type,
            string userName = null,
            Action<int, int> onProgress = null)
        {
            List<byte> payload = new List<byte>();
            payload.Add(0);
            payload.Add(0);
            payload.Add((byte)type);
            // The user name is appended only when it is non-empty; otherwise the header ends at
            // the type byte.
            if (!string.IsNullOrEmpty(userName))
            {
                FaceProtocolEncoding.AddVariableUserName(payload, userName);
            }

            FaceReply reply = await CommandService.SendChunkedCommandAllowFailureAsync(
                FaceCommandId.WriteFeature,
                payload.ToArray(),
                featureBytes,
                MaxDataBytesPerPacket,
                onProgress,
                BulkTimeoutMilliseconds);

            return ParseEnroll(reply);
        }

        private void OnDataPacketReceived(FacePacket packet)
        {
            // Packets with other ids, or any arriving before the first read, are ignored.
            // m_Session is not cleared after a read, so later ReadFeature packets still go into
            // the last session.
            if (packet.MsgId != DataPacketMsgId || m_Session == null)
            {
                return;
            }

            m_Session.Buffer.AddRange(packet.Data);
            m_Session.ReceivedLength += packet.Data.Length;
            m_Session.NextSeq++;
        }
    }
}
