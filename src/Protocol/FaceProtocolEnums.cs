/*
 * Named codes for the module protocol: data types, command IDs, face directions, message and note
 * types, module status, result codes, face states, feature types and image resolutions. The
 * underlying type of each enum (byte, except short for FaceStateCode) sets the range of raw values
 * it can hold.
 */
namespace Evtebex.SIM1.Face.Protocol
{
    /// <summary>
    /// 生物数据类型。
    /// </summary>
    public enum BioType : byte
    {
        /// <summary>
        /// NormalPhoto is 0, so default(BioType) is NormalPhoto.
        /// </summary>
        NormalPhoto = 0,
        EncryptedPhoto = 1,
        NormalFeature = 2,
        CompressedFeature = 3,
    }

    /// <summary>
    /// 模块命令 ID。
    /// </summary>
    public enum FaceCommandId : byte
    {
        Reset = 16,
        GetStatus = 17,
        /// <summary>
        /// Verify and AutoVerify share the value 18, so a raw 18 cannot tell them apart, and
        /// ToString may give either name.
        /// </summary>
        Verify = 18,
        AutoVerify = 18,
        Enroll = 19,
        EnrollSingle = 29,
        DeleteUser = 32,
        DeleteAll = 33,
        GetUserInfo = 34,
        FaceReset = 35,
        GetAllUserId = 36,
        GetAllUserId2 = 37,
        EnrollIntegrated = 38,
        GetVersion = 48,
        InitEncryption = 80,
        SetReleaseEncKey = 82,
        SetDebugEncKey = 83,
        ScanQrCode = 112,
        SnapUploadImage = 113,
        SnapUploadFaceImage = 114,
        EnrollSnapFaceImage = 115,
        SnapUploadLargeImage = 116,
        GetSn = 147,
        ReadUsbUvcParameters = 176,
        SetUsbUvcParameters = 177,
        SetFaceLocationDisplay = 181,
        RgbLevel = 212,
        EnrollWithPhotoAndId = 215,
        UpgradeFirmware = 246,
        EnrollWithPhoto = 247,
        ReadFeature = 250,
        WriteFeature = 251,
        DuplicateCheck = 252,
        DemoMode = 254,
    }

    /// <summary>
    /// 人脸方向。
    /// </summary>
    public enum FaceDirection : byte
    {
        /// <summary>
        /// The non-zero values are distinct bits, so an OR such as Left | Up gives 20, though the
        /// enum is not marked [Flags].
        /// </summary>
        Undefined = 0,
        Middle = 1,
        Right = 2,
        Left = 4,
        Down = 8,
        Up = 16,
    }

    /// <summary>
    /// 消息类型。
    /// </summary>
    public enum FaceMessageType : byte
    {
        Reply = 0,
        Note = 1,
    }

    /// <summary>
    /// 模块工作状态。
    /// </summary>
    public enum FaceModuleStatus : byte
    {
        /// <summary>
        /// Standby is 0 and is therefore the default value.
        /// </summary>
        Standby = 0,
        Busy = 1,
        Error = 2,
        Invalid = 3,
    }

    /// <summary>
    /// 通知 ID。
    /// </summary>
    public enum FaceNoteId : byte
    {
        Ready = 0,
        FaceState = 1,
        UnknownError = 2,
        OtaDone = 3,
        EyeState = 4,
        AutoVerify = 10,
        QrData = 15,
    }

    /// <summary>
    /// 命令结果码。
    /// </summary>
    public enum FaceResultCode : byte
    {
        /// <summary>
        /// Success is 0, so default(FaceResultCode) reads as success. Values such as 3, 11 and 15
        /// to 18 have no name, and casting them yields an undefined member.
        /// </summary>
        Success = 0,
        Rejected = 1,
        Aborted = 2,
        CameraOpenFailed = 4,
        UnknownReason = 5,
        InvalidParam = 6,
        NoMemory = 7,
        UnknownUser = 8,
        MaxUser = 9,
        FaceEnrolled = 10,
        LivenessCheckFailed = 12,
        Timeout = 13,
        AuthorizationFailed = 14,
        ReadFileFailed = 19,
        WriteFileFailed = 20,
        NoEncrypt = 21,
        NoRgbImage = 23,
        JpgPhotoTooLarge = 24,
        JpgPhotoTooSmall = 25,
        DetectQr = 26,
    }

    /// <summary>
    /// 人脸状态码。
    /// </summary>
    public enum FaceStateCode : short
    {
        Normal = 0,
        NoFace = 1,
        TooUp = 2,
        TooDown = 3,
        TooLeft = 4,
        TooRight = 5,
        Far = 6,
        Close = 7,
        EyebrowOcclusion = 8,
        EyeOcclusion = 9,
        FaceOcclusion = 10,
        DirectionError = 11,
        EyeCloseStatusOpenEye = 12,
        EyeCloseStatus = 13,
        EyeCloseUnknownStatus = 14,
        /// <summary>
        /// PalmDetected at 128 sits outside the run 0 to 14 used by the face states.
        /// </summary>
        PalmDetected = 128,
    }

    /// <summary>
    /// 特征类型。
    /// </summary>
    public enum FeatureType : byte
    {
        ColorFace = 1,
        ColorAndIrFace = 2,
        Palm = 3,
    }

    /// <summary>
    /// 图像分辨率。
    /// </summary>
    public enum ImageDpi : byte
    {
        /// <summary>
        /// Values run from the smallest resolution at 0 to the largest at 2.
        /// </summary>
        Dpi480x640 = 0,
        Dpi600x800 = 1,
        Dpi1200x1600 = 2,
    }
}
