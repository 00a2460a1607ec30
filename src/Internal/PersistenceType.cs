/*
 * Unsigned enum starting at one, so default zero names no member.
 */
namespace DRARORO.ALM.CredentialManager.Internal
{
    internal enum PersistenceType : uint
    {
        Session         = 1,
        LocalComputer   = 2,
        Enterprise      = 3
    }
}
