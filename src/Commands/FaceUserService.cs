/*
 * Wraps the device's user-management commands: deleting one user or all users, reading one user's
 * record, and listing user ids or full records. Id listing fetches the list one page per request.
 * The record listing builds on that list and then fetches each id's record in turn, so it costs
 * one extra request per user.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceUserService : FaceServiceBase
    {
        public FaceUserService(FaceCommandService commandService) : base(commandService)
        {
        }

        public Task<FaceReply> DeleteUserAsync(int userId)
        {
            return CommandService.SendCommandAsync(FaceCommandId.DeleteUser, FaceProtocolEncoding.UserId(userId), 3000);
        }

        public Task<FaceReply> DeleteAllAsync()
        {
            // Delete-all sends no payload and gets a longer fixed wait than the single-user
            // commands.
            return CommandService.SendCommandAsync(FaceCommandId.DeleteAll, null, 5000);
        }

        public async Task<FaceUserInfo> GetUserInfoAsync(int userId)
        {
            FaceReply reply = await CommandService.SendCommandAsync(FaceCommandId.GetUserInfo, FaceProtocolEncoding.UserId(userId), 3000);
            return FaceUserInfo.FromPayload(reply.Data);
        }

        public Task<List<int>> GetAllUserIdsAsync()
        {
            return GetAllUserIdsCore(FaceCommandId.GetAllUserId, false);
        }

        public Task<List<int>> GetAllUserIds2Async()
        {
            return GetAllUserIdsCore(FaceCommandId.GetAllUserId2, true);
        }

        private async Task<List<int>> GetAllUserIdsCore(FaceCommandId command, bool twoByteCount)
        {
            var result = new List<int>();
            for (int page = 0; ; page++)
            {
                // The page number is sent as a single byte.
                FaceReply reply = await CommandService.SendCommandAsync(command, new byte[] { (byte)page }, 3000);
                var reader = new BigEndianByteReader(reply.Data, 0);
                // The older listing gives its count in one byte and the newer one in a big-endian
                // two-byte field; each id after the count takes two bytes.
                ushort count = twoByteCount ? reader.ReadUInt16() : reader.ReadByte();
                // The Remaining check ends the loop once fewer than two bytes are left, even if
                // count promised more ids.
                for (int i = 0; i < count && reader.Remaining >= 2; i++)
                {
                    result.Add(reader.ReadUInt16());
                }

                // A page with fewer than 100 entries ends paging: if pages report 100, 100 and 50,
                // the loop stops after page 2 with 250 ids.
                if (count < 100)
                {
                    return result;
                }
            }
        }

        public Task<List<FaceUserInfo>> GetAllUserInfosAsync()
        {
            return GetAllUserInfosCore(false);
        }

        public Task<List<FaceUserInfo>> GetAllUserInfos2Async()
        {
            return GetAllUserInfosCore(true);
        }

        private async Task<List<FaceUserInfo>> GetAllUserInfosCore(bool useExtendedUserIdList)
        {
            List<int> ids = useExtendedUserIdList ? await GetAllUserIds2Async() : await GetAllUserIdsAsync();
            var result = new List<FaceUserInfo>();
            // Records are fetched one at a time in list order, and an empty id list gives an empty
            // result.
            for (int i = 0; i < ids.Count; i++)
            {
                result.Add(await GetUserInfoAsync(ids[i]));
            }

            return result;
        }
    }
}
