/*
 * Unsigned enum of credential kinds; no member takes 4, so GenericCertificate sits at 5.
 */
namespace DRARORO.ALM.CredentialManager.Internal
{
    internal enum CredentialType : uint
    {
        None                = 0x0,
        Generic             = 0x1,
        DomainPassword      = 0x2,
        DomainCertificate   = 0x3,
        GenericCertificate  = 0x5,
    }
}
