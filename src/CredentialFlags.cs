/*
 * Combinable option bits, with None and Default both zero, so HasFlag on either is always true.
 */
using System;

namespace DRARORO.ALM.CredentialManager
{
    [Flags]
    public enum CredentialFlags
    {
        None                            = 0x0,
        Default                         = 0x0,
        IgnoreIsEnabledAttribute        = 0x1,
        DontThrowExceptions             = 0x2,
        TryFindCertificateBySerial      = 0x4
    }
}
