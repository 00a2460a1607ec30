using System;

namespace DRARORO.ALM.CredentialManager.ALMSettings
{    
    /// <summary>
    /// Each bit relaxes one server certificate check; combine them to ignore several problems.
    /// </summary>
    [Flags]
    public enum IgnoreSecurityFlags
    {
        //server cert's subject does not match one's host name (CN portion of the subject).
        InvalidServerCertCN         = 0x1,

        //server cert's issuer is not being trusted.
        //most likely the issuer is not in the Microsoft Root program at
        //http://www.microsoft.com/windows/catalog/update/root/rootstore.htm
        UntrustedServerCertRoot     = 0x2,

        //when server cert is not valid yet or expired.
        InvalidServerCertDate       = 0x4,

        //when server cert cannot be used as a SSL cert
        InvalidServerCertUsage      = 0x8,

        //in normal cases, this flag should NOT be turned on.
        // Enables SSL server authentication checking.
        //i.e. ignore settings above.
        Default = 0x0
    }
}
