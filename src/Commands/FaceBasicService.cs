/*
 * Wraps the module's basic commands in typed calls on the shared FaceCommandService from the base
 * class. Each call is a single request, and its reply payload becomes a status, text or raw reply.
 * Every call goes through SendCommandAsync, so a failing result code surfaces as an exception
 * instead of a returned value.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceBasicService : FaceServiceBase
    {
        public FaceBasicService(FaceCommandService commandService)
            : base(commandService)
        {
        }

        /// <summary>
        /// Resets get a 3000 ms reply wait instead of the 2000 ms default.
        /// </summary>
        public Task<FaceReply> ResetAsync() => CommandService.SendCommandAsync(FaceCommandId.Reset, timeoutMs: 3000);

        public Task<FaceReply> FaceResetAsync() => CommandService.SendCommandAsync(FaceCommandId.FaceReset, timeoutMs: 3000);

        public async Task<FaceModuleStatus> GetStatusAsync()
        {
            var reply = await CommandService.SendCommandAsync(FaceCommandId.GetStatus);
            // An empty payload maps to Error; otherwise only the first byte is read and cast to
            // the status enum.
            return reply.Data.Length == 0 ? FaceModuleStatus.Error : (FaceModuleStatus)reply.Data[0];
        }

        public async Task<string> GetVersionAsync()
        {
            var reply = await CommandService.SendCommandAsync(FaceCommandId.GetVersion);
            return Encoding.ASCII.GetString(reply.Data);
        }

        public async Task<string> GetSnAsync()
        {
            var reply = await CommandService.SendCommandAsync(FaceCommandId.GetSn);
            // Reads at most 8 bytes and drops trailing NULs and spaces, so a 10-byte payload is
            // cut to its first 8 before trimming.
            int len = Math.Min(8, reply.Data.Length);
            return Encoding.ASCII.GetString(reply.Data, 0, len).TrimEnd('\0', ' ');
        }

        public Task<FaceReply> SetDemoModeAsync(bool enable)
        {
            return CommandService.SendCommandAsync(FaceCommandId.DemoMode, new[] { enable ? (byte)1 : (byte)0 });
        }

        public Task<FaceReply> UpgradeFirmwareAsync()
        {
            return CommandService.SendCommandAsync(FaceCommandId.UpgradeFirmware, timeoutMs: 60000);
        }
    }
}
