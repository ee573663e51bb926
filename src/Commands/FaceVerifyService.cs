/*
 * Issues the verify command in two forms: a one-off verify whose reply is parsed even when it
 * reports failure, and an enable or disable auto-verify that throws on a failure code.
 */
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceVerifyService : FaceServiceBase
    {
        public FaceVerifyService(FaceCommandService commandService)
            : base(commandService)
        {
        }

        public async Task<FaceVerifyResult> VerifyAsync(byte timeout, byte maxRecognitionTimes = 30)
        {
            var payload = new byte[] { 0x00, timeout, maxRecognitionTimes };
            // The reply wait is derived from the device-side timeout through TimeoutWithMargin,
            // and failure codes reach ParseVerify instead of throwing.
            FaceReply reply = await CommandService.SendCommandAllowFailureAsync(FaceCommandId.Verify, payload, TimeoutWithMargin(timeout, 2));
            return ParseVerify(reply);
        }

        public Task<FaceReply> AutoVerifyAsync(bool enable, byte timeout)
        {
            var payload = new[] { enable ? (byte)0x01 : (byte)0x00, timeout };
            // Unlike VerifyAsync, a non-success reply here raises FaceCommandException.
            return CommandService.SendCommandAsync(FaceCommandId.Verify, payload, TimeoutWithMargin(timeout, 2));
        }
    }
}
