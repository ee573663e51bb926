/*
 * Reads and sets the module's USB UVC camera parameters and several display and check options,
 * each as a single command with a 3000 ms timeout. Parameter payloads are built and parsed by
 * UsbUvcParameters, and the other setters send one byte.
 */
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceUvcService : FaceServiceBase
    {
        public FaceUvcService(FaceCommandService commandService)
            : base(commandService)
        {
        }

        public async Task<UsbUvcParameters> ReadUsbUvcParametersAsync()
        {
            FaceReply reply = await CommandService.SendCommandAsync(FaceCommandId.ReadUsbUvcParameters, null, 3000);
            return UsbUvcParameters.FromPayload(reply.Data);
        }

        public Task<FaceReply> SetUsbUvcParametersAsync(UsbUvcParameters parameters)
        {
            return CommandService.SendCommandAsync(FaceCommandId.SetUsbUvcParameters, parameters.ToPayload(), 3000);
        }

        public Task<FaceReply> SetFaceLocationDisplayAsync(bool visible)
        {
            return CommandService.SendCommandAsync(FaceCommandId.SetFaceLocationDisplay, new[] { (byte)(visible ? 1 : 0) }, 3000);
        }

        public Task<FaceReply> SetRgbLevelAsync(byte level)
        {
            return CommandService.SendCommandAsync(FaceCommandId.RgbLevel, new[] { level }, 3000);
        }

        public Task<FaceReply> SetDuplicateCheckAsync(bool enableCheck)
        {
            // Uses the same inverted flag as photo enrollment: 0 enables duplicate checking and 1
            // disables it.
            return CommandService.SendCommandAsync(FaceCommandId.DuplicateCheck, new[] { (byte)(enableCheck ? 0 : 1) }, 3000);
        }

        public async Task<bool> ReadDuplicateCheckAsync()
        {
            // The same command id is sent with no payload to read the setting back. An empty
            // reply, or a last byte of 0, is read as enabled; for example, data {1} returns false.
            FaceReply reply = await CommandService.SendCommandAsync(FaceCommandId.DuplicateCheck, null, 3000);
            return reply.Data.Length == 0 || reply.Data[reply.Data.Length - 1] == 0;
        }
    }
}
