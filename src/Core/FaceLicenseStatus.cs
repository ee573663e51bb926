/*
 * Result codes held in FaceLicenseManager.Status. Valid is the only usable value, and Unknown is
 * the startup and Reset state.
 */
namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// 授权校验结果。
    /// </summary>
    public enum FaceLicenseStatus
    {
        Unknown = 0,
        Valid = 1,
        MissingFile = 2,
        InvalidFormat = 3,
        InvalidSignature = 4,
        ProductMismatch = 5,
        BindingMismatch = 6,
        Expired = 7,
        FeatureDenied = 8,
        PublicKeyInvalid = 9,
        ReadFailed = 10,
        NotYetValid = 11,
    }
}
