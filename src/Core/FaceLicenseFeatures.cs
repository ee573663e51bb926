/*
 * Maps a protocol command to the licence feature name that covers it, one name per command family,
 * so a licence check only needs the family string for any command it sees. Commands that belong to
 * no family get a name built from their own value, which no family grant covers.
 */
using Evtebex.SIM1.Face.Protocol;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// 授权功能名：每个命令族（发送它的服务）一个。
    /// </summary>
    public static class FaceLicenseFeatures
    {
        public const string Basic = "face.basic";
        public const string Verify = "face.verify";
        public const string Enroll = "face.enroll";
        public const string User = "face.user";
        public const string QrCode = "face.qrcode";
        public const string Image = "face.image";
        public const string Feature = "face.feature";
        public const string Uvc = "face.uvc";
        public const string Encryption = "face.encryption";

        /// <summary>
        /// 命令所需的功能名；不属于任何命令族的命令得到一个不与任何族共用的名字。
        /// </summary>
        public static string FromCommand(FaceCommandId command)
        {
            switch (command)
            {
                case FaceCommandId.Reset:
                case FaceCommandId.GetStatus:
                case FaceCommandId.FaceReset:
                case FaceCommandId.GetVersion:
                case FaceCommandId.GetSn:
                case FaceCommandId.DemoMode:
                case FaceCommandId.UpgradeFirmware:
                    return Basic;
                case FaceCommandId.Verify:
                    return Verify;
                case FaceCommandId.Enroll:
                case FaceCommandId.EnrollSingle:
                case FaceCommandId.EnrollIntegrated:
                case FaceCommandId.EnrollSnapFaceImage:
                    return Enroll;
                case FaceCommandId.DeleteUser:
                case FaceCommandId.DeleteAll:
                case FaceCommandId.GetUserInfo:
                case FaceCommandId.GetAllUserId:
                case FaceCommandId.GetAllUserId2:
                    return User;
                case FaceCommandId.ScanQrCode:
                    return QrCode;
                case FaceCommandId.SnapUploadImage:
                case FaceCommandId.SnapUploadFaceImage:
                case FaceCommandId.SnapUploadLargeImage:
                case FaceCommandId.EnrollWithPhoto:
                case FaceCommandId.EnrollWithPhotoAndId:
                    return Image;
                case FaceCommandId.ReadFeature:
                case FaceCommandId.WriteFeature:
                    return Feature;
                case FaceCommandId.ReadUsbUvcParameters:
                case FaceCommandId.SetUsbUvcParameters:
                case FaceCommandId.SetFaceLocationDisplay:
                case FaceCommandId.RgbLevel:
                case FaceCommandId.DuplicateCheck:
                    return Uvc;
                case FaceCommandId.InitEncryption:
                case FaceCommandId.SetReleaseEncKey:
                case FaceCommandId.SetDebugEncKey:
                    return Encryption;
                default:
                    // The enum value is cast to byte and written in decimal, so a command whose
                    // value is 0x30 would need the feature "face.command.48"; each such command
                    // must be granted on its own.
                    return "face.command." + (byte)command;
            }
        }
    }
}
