/*
 * Exception that carries a FaceLicenseStatus with its message, so callers can branch on the
 * license outcome.
 */
using System;

namespace Evtebex.SIM1.Face.Core
{
    public sealed class FaceLicenseException : Exception
    {
        public FaceLicenseStatus Status { get; }

        public FaceLicenseException(FaceLicenseStatus status, string message) : base(message)
        {
            Status = status;
        }
    }
}
