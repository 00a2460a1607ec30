/*
 * Defines four authentication modes, valued zero through three, one per login method.
 */
namespace DRARORO.ALM.CredentialManager.ALMAuthSettings
{    
    public enum AlmAuthenticationModes
    {
        ALMCredentials      =   0x0,
        Certificate         =   0x1,
        Windows             =   0x2,
        OAuth2              =   0x3
    }
}
