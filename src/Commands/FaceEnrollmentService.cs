/*
 * Builds face enrollment commands, sends them through the shared CommandService with
 * SendCommandAllowFailureAsync, and turns each reply into a FaceEnrollResult with ParseEnroll. The
 * plain, single and integrated variants share one payload layout: an admin flag byte, the
 * fixed-width user name from FaceProtocolEncoding, a direction byte and the timeout byte. The
 * integrated variant appends three option bytes to that layout. The snapshot variant puts two zero
 * bytes after the name instead of direction and timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceEnrollmentService : FaceServiceBase
    {
        public FaceEnrollmentService(FaceCommandService commandService) : base(commandService)
        {
        }

        public Task<FaceEnrollResult> EnrollAsync(bool admin, string userName, FaceDirection direction, byte timeout)
        {
            return EnrollCore(FaceCommandId.Enroll, admin, userName, direction, timeout);
        }

        public Task<FaceEnrollResult> EnrollSingleAsync(bool admin, string userName, byte timeout)
        {
            // Single enrollment always sends FaceDirection.Middle, so callers cannot choose an
            // angle for it.
            return EnrollCore(FaceCommandId.EnrollSingle, admin, userName, FaceDirection.Middle, timeout);
        }

        public async Task<FaceEnrollResult> EnrollIntegratedAsync(bool admin, string userName, FaceDirection direction, byte timeout, bool singleFrame = false, bool duplicateCheck = true)
        {
            byte[] payload = BuildPayload(admin, userName, direction, timeout);
            var extended = new byte[payload.Length + 3];
            Buffer.BlockCopy(payload, 0, extended, 0, payload.Length);
            // The three extra bytes follow the base payload in this order: the single-frame flag,
            // the duplicate-check flag, then a zero byte.
            extended[payload.Length] = singleFrame ? (byte)1 : (byte)0;
            // The duplicate flag is inverted on the wire: 0 keeps the check on and 1 turns it off,
            // so the default duplicateCheck of true sends 0.
            extended[payload.Length + 1] = duplicateCheck ? (byte)0 : (byte)1;
            extended[payload.Length + 2] = 0;
            FaceReply reply = await CommandService.SendCommandAllowFailureAsync(
                FaceCommandId.EnrollIntegrated,
                extended,
                TimeoutWithMargin(timeout, 2));
            return ParseEnroll(reply);
        }

        public async Task<FaceEnrollResult> EnrollSnapFaceImageAsync(bool admin, string userName)
        {
            var payload = new List<byte>();
            payload.Add(admin ? (byte)1 : (byte)0);
            payload.AddRange(FaceProtocolEncoding.FixedUserName(userName));
            // These two zero bytes sit where the other variants put the direction and timeout
            // bytes.
            payload.Add(0);
            payload.Add(0);
            // The wait is a fixed 10000 here rather than coming from TimeoutWithMargin, because
            // this command takes no caller timeout.
            FaceReply reply = await CommandService.SendCommandAllowFailureAsync(
                FaceCommandId.EnrollSnapFaceImage,
                payload.ToArray(),
                10000);
            return ParseEnroll(reply);
        }

        private async Task<FaceEnrollResult> EnrollCore(FaceCommandId command, bool admin, string userName, FaceDirection direction, byte timeout)
        {
            FaceReply reply = await CommandService.SendCommandAllowFailureAsync(
                command,
                BuildPayload(admin, userName, direction, timeout),
                TimeoutWithMargin(timeout, 2));
            return ParseEnroll(reply);
        }

        private static byte[] BuildPayload(bool admin, string userName, FaceDirection direction, byte timeout)
        {
            var payload = new List<byte>();
            payload.Add(admin ? (byte)1 : (byte)0);
            payload.AddRange(FaceProtocolEncoding.FixedUserName(userName));
            payload.Add((byte)direction);
            payload.Add(timeout);
            return payload.ToArray();
        }
    }
}
