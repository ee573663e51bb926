using System;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    /// <summary>
    /// Thin shared base for the feature-specific command families. Holds a
    /// reference to the command service and some small helpers that every
    /// family re-uses.
    /// </summary>
    public abstract class FaceServiceBase
    {
        protected readonly FaceCommandService CommandService;

        protected FaceServiceBase(FaceCommandService commandService)
        {
            CommandService = commandService;
        }

        /// <summary>Converts a timeout in seconds plus a margin to milliseconds, at least one second.</summary>
        protected static int TimeoutWithMargin(byte timeoutSeconds, int marginSeconds = 2)
        {
            // For example, 10 seconds with the default margin gives 12000 ms. The floor only
            // applies when a negative margin pulls the sum below one second.
            return Math.Max(1000, (timeoutSeconds + marginSeconds) * 1000);
        }

        protected internal static FaceVerifyResult ParseVerify(FaceReply reply)
        {
            return FaceVerifyResult.FromReply(reply);
        }

        protected static FaceEnrollResult ParseEnroll(FaceReply reply)
        {
            FaceEnrollResult r = new FaceEnrollResult
            {
                Success = reply.Success,
                ResultCode = reply.ResultCode,
            };
            // A failed reply, or data too short for the two-byte user id, leaves UserId and
            // Direction at their defaults.
            if (!reply.Success || reply.Data.Length < 2) return r;
            BigEndianByteReader reader = new BigEndianByteReader(reply.Data, 0);
            r.UserId = reader.ReadUInt16();
            // The direction byte is optional, so a two-byte reply still parses.
            r.Direction = reader.Remaining > 0 ? (FaceDirection)reader.ReadByte() : default(FaceDirection);
            return r;
        }
    }
}
