/*
 * Wraps the face module's encryption commands. The two key setters send a 16-byte key, and the
 * init call sends a 4-byte seed plus a mode byte; each input is checked by ValidateBytes before
 * CommandService sends it with a 3000 ms timeout. EnableEncryption and DisableEncryption only
 * change the local Crypto and IsEncryptionEnabled state and send nothing to the module.
 */
using System;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceEncryptionService : FaceServiceBase
    {
        public IFaceModuleCrypto Crypto { get; private set; }

        public bool IsEncryptionEnabled { get; private set; }

        public FaceEncryptionService(FaceCommandService commandService)
            : base(commandService)
        {
        }

        public Task<FaceReply> SetReleaseEncryptionKeyAsync(byte[] key16)
        {
            ValidateBytes(key16, 16, "key16");
            return CommandService.SendCommandAsync(FaceCommandId.SetReleaseEncKey, key16, 3000);
        }

        public Task<FaceReply> SetDebugEncryptionKeyAsync(byte[] key16)
        {
            ValidateBytes(key16, 16, "key16");
            return CommandService.SendCommandAsync(FaceCommandId.SetDebugEncKey, key16, 3000);
        }

        public Task<FaceReply> InitEncryptionAsync(byte[] seed4, byte mode)
        {
            ValidateBytes(seed4, 4, "seed4");
            // Payload layout is seed bytes 0–3, then mode at index 4; for example, seed {1,2,3,4}
            // with mode 2 gives {1,2,3,4,2}.
            byte[] payload = new byte[5];
            Buffer.BlockCopy(seed4, 0, payload, 0, 4);
            payload[4] = mode;
            return CommandService.SendCommandAsync(FaceCommandId.InitEncryption, payload, 3000);
        }

        public void EnableEncryption(IFaceModuleCrypto crypto)
        {
            // A null argument throws before the flag is set, so IsEncryptionEnabled never becomes
            // true without a Crypto instance.
            Crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
            IsEncryptionEnabled = true;
        }

        public void DisableEncryption()
        {
            Crypto = null;
            IsEncryptionEnabled = false;
        }

        private static void ValidateBytes(byte[] value, int expectedLength, string argumentName)
        {
            // Null and wrong-length arrays both throw; a 15-byte key gives "Expected 16 bytes."
            // naming key16.
            if (value == null || value.Length != expectedLength)
            {
                throw new ArgumentException($"Expected {expectedLength} bytes.", argumentName);
            }
        }
    }
}
