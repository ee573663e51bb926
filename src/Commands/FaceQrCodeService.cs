/*
 * Asks the device to scan a QR code and returns the reply data decoded as ASCII text, waiting as
 * long as TimeoutWithMargin allows for the caller's timeout.
 */
using System.Text;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceQrCodeService : FaceServiceBase
    {
        public FaceQrCodeService(FaceCommandService commandService) : base(commandService)
        {
        }

        public async Task<string> ScanQrCodeAsync(byte timeout)
        {
            // The first byte is always zero and the second carries the caller's timeout.
            var payload = new byte[] { 0x00, timeout };
            FaceReply reply = await CommandService.SendCommandAsync(
                FaceCommandId.ScanQrCode,
                payload,
                TimeoutWithMargin(timeout, 2));
            return Encoding.ASCII.GetString(reply.Data);
        }
    }
}
