using System;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceBasicService : FaceServiceBase
    {
        public FaceBasicService(FaceCommandService commandService)
            : base(commandService)
        {
        }

        public Task<Models.FaceReply> ResetAsync() => CommandService.SendCommandAsync(FaceCommandId.Reset, timeoutMs: 3000);

        public Task<Models.FaceReply> FaceResetAsync() => CommandService.SendCommandAsync(FaceCommandId.FaceReset, timeoutMs: 3000);

        public async Task<FaceModuleStatus> GetStatusAsync()
        {
            var reply = await CommandService.SendCommandAsync(FaceCommandId.GetStatus);
            int value = reply.Data.Length == 0 ? (int)FaceModuleStatus.Error : reply.Data[0];
            return (FaceModuleStatus)value;
        }

        public async Task<string> GetVersionAsync()
        {
            var reply = await CommandService.SendCommandAsync(FaceCommandId.GetVersion);
            return System.Text.Encoding.ASCII.GetString(reply.Data);
        }

        public async Task<string> GetSnAsync()
        {
            var reply = await CommandService.SendCommandAsync(FaceCommandId.GetSn);
            int len = Math.Min(8, reply.Data.Length);
            return System.Text.Encoding.ASCII.GetString(reply.Data, 0, len).TrimEnd('\0', ' ');
        }

        public Task<Models.FaceReply> SetDemoModeAsync(bool enable)
        {
            return CommandService.SendCommandAsync(FaceCommandId.DemoMode, new[] { enable ? (byte)1 : (byte)0 });
        }

        public Task<Models.FaceReply> UpgradeFirmwareAsync()
        {
            return CommandService.SendCommandAsync(FaceCommandId.UpgradeFirmware, timeoutMs: 60000);
        }
    }
}
