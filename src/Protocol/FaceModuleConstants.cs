/*
 * Frame constants: sync bytes 0xEF and 0xAA, a 5-byte header, a 1-byte checksum, and size limits
 * for packets, image uploads, photo registration and feature transfers.
 */
namespace Evtebex.SIM1.Face.Protocol
{
    /// <summary>
    /// 协议帧与分包常量。
    /// </summary>
    public static class FaceModuleConstants
    {
        public const byte SyncWordHigh = 0xEF;
        public const byte SyncWordLow = 0xAA;
        public const int HeaderLength = 5;
        public const int ChecksumLength = 1;
        public const int MaxPacketSize = 65541;
        public const int UserNameSize = 32;
        public const int ImageUploadPacketSize = 1024;
        public const int PhotoRegisterMtu = 246;
        public const int FeaturePacketSize = 246;
    }
}
