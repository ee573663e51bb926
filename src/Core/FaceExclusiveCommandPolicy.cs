/*
 * Enumerates three policy values: reject, stop auto verify, or ignore.
 */
namespace Evtebex.SIM1.Face.Core
{
    public enum FaceExclusiveCommandPolicy
    {
        RejectWhenAutoVerifyEnabled = 0,
        StopAutoVerify = 1,
        Ignore = 2,
    }
}
