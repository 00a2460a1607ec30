/*
 * Exercises the credential store API against the real Windows store: round-tripping a login, the
 * three ways a missing record is reported, switching a record off and on, removing it, and reading
 * proxy credentials through AlmGeneralSettings. Tests that create a record remove it in a finally
 * block, so a failed assertion leaves nothing behind.
 */
using System.Net;

using DRARORO.ALM.CredentialManager.Internal.Helpers;
using DRARORO.ALM.CredentialManager.Settings;
using Xunit;

namespace DRARORO.ALM.CredentialManager.Tests
{
    public class CredentialManagerTests
    {
        /// <summary>
        /// Shared by several tests, each of which removes the record before finishing.
        /// </summary>
        const string Name = "Tests:Credential";

        [Fact]
        public void KeepsALoginCredential()
        {
            // Non-ASCII characters and a domain check that user, password and domain all survive
            // the round trip.
            Assert.True(CredentialManager.TrySetCredential(Name, new NetworkCredential("alice", "pässwörd", "CORP")));
            try
            {
                var read = CredentialManager.GetCredential(Name);
                Assert.Equal(("alice", "pässwörd", "CORP"), (read.UserName, read.Password, read.Domain));
                Assert.True(CredentialManager.TryGetCredential(Name, out var again));
                Assert.Equal("alice", again.UserName);
            }
            finally
            {
                CredentialManager.RemoveCredential(Name);
            }
        }

        [Fact]
        public void MissingCredentialThrowsNamingTheRecordOrReportsIt()
        {
            // The default is to throw with the record name in the message; DontThrowExceptions
            // gives null, and TryGetCredential gives false with a null out value.
            var exception = Assert.Throws<CredentialException>(() => CredentialManager.GetCredential("Tests:Missing"));
            Assert.Contains("Tests:Missing", exception.Message);
            Assert.Null(CredentialManager.GetCredential("Tests:Missing", CredentialFlags.DontThrowExceptions));
            Assert.False(CredentialManager.TryGetCredential("Tests:Missing", out var value));
            Assert.Null(value);
        }

        [Fact]
        public void SwitchesARecordOffAndOn()
        {
            CredentialManager.SetCredential(Name, new NetworkCredential("bob", "secret"));
            try
            {
                Assert.True(CredentialManager.EnableCredential(Name, false));
                Assert.False(CredentialManager.IsEnabled(Name));
                // A switched-off record reads as missing unless IgnoreIsEnabledAttribute is
                // passed, and its password is still intact.
                Assert.Throws<CredentialException>(() => CredentialManager.GetCredential(Name));
                Assert.Equal("secret", CredentialManager.GetCredential(Name, CredentialFlags.IgnoreIsEnabledAttribute).Password);

                Assert.True(CredentialManager.EnableCredential(Name, true));
                Assert.True(CredentialManager.IsEnabled(Name));
                Assert.Equal("bob", CredentialManager.GetCredential(Name).UserName);
            }
            finally
            {
                CredentialManager.RemoveCredential(Name);
            }
        }

        [Fact]
        public void SwitchingAMissingRecordThrowsOrReturnsFalse()
        {
            Assert.Throws<CredentialException>(() => CredentialManager.EnableCredential("Tests:Missing", false));
            Assert.False(CredentialManager.EnableCredential("Tests:Missing", false, CredentialFlags.DontThrowExceptions));
            // IsEnabled reports false for a missing record rather than throwing.
            Assert.False(CredentialManager.IsEnabled("Tests:Missing"));
        }

        [Fact]
        public void RemovesARecord()
        {
            CredentialManager.SetCredential(Name, new NetworkCredential("carol", "secret"));
            Assert.True(CredentialManager.RemoveCredential(Name));
            Assert.False(CredentialManager.TryGetCredential(Name, out _));
            // A second removal returns false, since the record is already gone.
            Assert.False(CredentialManager.RemoveCredential(Name));
        }

        [Fact]
        public void ReadsProxyCredentialsUnlessMissingOrSwitchedOff()
        {
            // Assumes no proxy record exists before the test starts; a missing one reads as null.
            Assert.Null(AlmGeneralSettings.ReadProxyCredentials());
            CredentialManager.SetCredential(ConfigurationHelper.PROXY_CREDENTIAL_NAME, new NetworkCredential("proxy", "secret", "NET"));
            try
            {
                var read = AlmGeneralSettings.ReadProxyCredentials();
                Assert.Equal(("proxy", "secret", "NET"), (read.UserName, read.Password, read.Domain));
                CredentialManager.EnableCredential(ConfigurationHelper.PROXY_CREDENTIAL_NAME, false);
                // A switched-off proxy record reads as null, the same as a missing one.
                Assert.Null(AlmGeneralSettings.ReadProxyCredentials());
            }
            finally
            {
                CredentialManager.RemoveCredential(ConfigurationHelper.PROXY_CREDENTIAL_NAME);
            }
        }
    }
}
