/*
 * Checks how the authentication and general web settings are read from the current user's values
 * under the WEB key and from the credential store. Set writes a value and records its key so
 * Dispose can delete every value a test created, while credential-store records are removed in
 * finally blocks. One test also writes under HKEY_LOCAL_MACHINE to show which readers fall back to
 * machine values.
 */
using System;
using System.Collections.Generic;
using System.Net;

using DRARORO.ALM.CredentialManager.ALMAuthSettings;
using DRARORO.ALM.CredentialManager.ALMSettings;
using DRARORO.ALM.CredentialManager.Internal.Helpers;
using DRARORO.ALM.CredentialManager.Settings;
using Microsoft.Win32;
using Xunit;

namespace DRARORO.ALM.CredentialManager.Tests
{
    /// <summary>
    /// Writes the current user's values under the WEB key and removes them afterwards.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        const string Web = ConfigurationHelper.WEBGATE_SETTINGS_PATH;

        /// <summary>
        /// Keys written by Set during the current test, in order; Dispose deletes each one.
        /// </summary>
        readonly List<string> written = new List<string>();

        void Set(string key, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            ConfigurationHelper.SetValue(Web, key, value, kind);
            written.Add(key);
        }

        public void Dispose()
        {
            written.ForEach(key => ConfigurationHelper.DeleteValue(Web, key));
        }

        [Fact]
        public void ReadsTheAuthenticationSettings()
        {
            // The same instance is read after each registry change, so AuthMode reflects the value
            // at the time of access rather than at construction.
            var settings = new AlmAuthenticationSettings();
            // With no value AuthMode is ALMCredentials, "certificate" matches regardless of case,
            // and an unrecognised name such as "Kerberos" falls back to ALMCredentials.
            Assert.Equal(AlmAuthenticationModes.ALMCredentials, settings.AuthMode);
            Set(ConfigurationHelper.ALM_AUTH_MODE, "certificate");
            Assert.Equal(AlmAuthenticationModes.Certificate, settings.AuthMode);
            Set(ConfigurationHelper.ALM_AUTH_MODE, "Kerberos");
            Assert.Equal(AlmAuthenticationModes.ALMCredentials, settings.AuthMode);

            // With "Kerberos" still stored under this name, Value comes back as the default passed
            // to the constructor.
            var mode = new AlmAuthenticationMode(ConfigurationHelper.ALM_AUTH_MODE, AlmAuthenticationModes.Windows);
            Assert.Equal(AlmAuthenticationModes.Windows, mode.Value);
            mode.Value = AlmAuthenticationModes.OAuth2;
            Assert.Equal(AlmAuthenticationModes.OAuth2, mode.Value);

            // LoginPassword reads the credential-store record, not the registry: it is null when
            // the record is absent and again when the record is switched off.
            Assert.Null(settings.LoginPassword);
            Assert.Null(settings.Certificate);
            CredentialManager.SetCredential(ConfigurationHelper.ALM_AUTH_USERNAME_PASSWORD, new NetworkCredential("alice", "secret"));
            try
            {
                Assert.Equal("alice", settings.LoginPassword.UserName);
                CredentialManager.EnableCredential(ConfigurationHelper.ALM_AUTH_USERNAME_PASSWORD, false);
                Assert.Null(settings.LoginPassword);
            }
            finally
            {
                CredentialManager.RemoveCredential(ConfigurationHelper.ALM_AUTH_USERNAME_PASSWORD);
            }
        }

        [Fact]
        public void ReadsTheGeneralWebSettings()
        {
            Set(ConfigurationHelper.IIS_USER_PASSWORD, ConfigurationHelper.Obfuscate("iis-secret"));
            // A password alone is not enough: without an IIS user name no web server credential is
            // returned.
            Assert.Null(AlmGeneralSettings.GetWebServerCredentials());

            Set(ConfigurationHelper.PROXY_URL, "proxy.local");
            Set(ConfigurationHelper.PROXY_PORT, 8080, RegistryValueKind.DWord);
            Set(ConfigurationHelper.PROXY_USER_NAME, "puser");
            // The password is stored in the helper's transformed form, and the reader is expected
            // to return the plain text.
            Set(ConfigurationHelper.PROXY_USER_PASSWORD, ConfigurationHelper.Obfuscate("Secret-1~zZ"));
            Set(ConfigurationHelper.PROXY_USER_DOMAIN, "NET");
            Set(ConfigurationHelper.IGNORE_SECURITY_FLAGS, 5, RegistryValueKind.DWord);
            Set(ConfigurationHelper.AUTOLOGON_SECURITY_LEVEL, 2, RegistryValueKind.DWord);
            Set(ConfigurationHelper.IIS_USER_NAME, "iis");
            Set(ConfigurationHelper.IIS_USER_DOMAIN, "WEB");

            Assert.Equal("proxy.local", AlmGeneralSettings.ReadProxyHost());
            Assert.Equal(8080, AlmGeneralSettings.ReadProxyPort());
            Assert.Equal("puser", AlmGeneralSettings.ReadProxyUser());
            Assert.Equal("Secret-1~zZ", AlmGeneralSettings.ReadProxyUserPassword());
            Assert.Equal("NET", AlmGeneralSettings.ReadProxyDomain());
            // The DWord 5 is expected to read back as these two flags combined, and 2 as the High
            // level.
            Assert.Equal(IgnoreSecurityFlags.InvalidServerCertCN | IgnoreSecurityFlags.InvalidServerCertDate,
                         AlmGeneralSettings.ReadIgnoreSecurityFlags());
            Assert.Equal(AutologonSecurityLevel.High, AlmGeneralSettings.ReadAutoLogonSecurityLevel());
            var web = AlmGeneralSettings.GetWebServerCredentials();
            Assert.Equal(("iis", "iis-secret"), (web.UserName, web.Password));
            Assert.Equal("WEB", AlmGeneralSettings.GetWebServerDomain());
        }

        [Fact]
        public void ProxyTypeTakesTheFirstFlagInItsOrder()
        {
            // Nothing set means UseSystemProxy. USE_PROXY is checked before USE_IE_PROXY, and both
            // before BYPASS_PROXY, so each newly set flag overrides the earlier ones; "Y", "true"
            // and "1" all count as set, and USE_PROXY=N hands the decision back to USE_IE_PROXY.
            Assert.Equal(AlmGeneralSettings.ProxyType.UseSystemProxy, AlmGeneralSettings.ReadProxyType());
            Set(ConfigurationHelper.BYPASS_PROXY, "Y");
            Assert.Equal(AlmGeneralSettings.ProxyType.BypassProxy, AlmGeneralSettings.ReadProxyType());
            Set(ConfigurationHelper.USE_IE_PROXY, "true");
            Assert.Equal(AlmGeneralSettings.ProxyType.UseSystemProxy, AlmGeneralSettings.ReadProxyType());
            Set(ConfigurationHelper.USE_PROXY, "1");
            Assert.Equal(AlmGeneralSettings.ProxyType.UseCustomProxy, AlmGeneralSettings.ReadProxyType());
            Set(ConfigurationHelper.USE_PROXY, "N");
            Assert.Equal(AlmGeneralSettings.ProxyType.UseSystemProxy, AlmGeneralSettings.ReadProxyType());
        }

        [Fact]
        public void OnlyConfigurationHelperFallsBackToTheMachineValue()
        {
            Set(ConfigurationHelper.PROXY_USER_DOMAIN, "USER");
            // Writing under HKEY_LOCAL_MACHINE needs rights to that hive; the values are deleted
            // again in the finally block.
            using (var machine = Registry.LocalMachine.CreateSubKey(Web))
            {
                machine.SetValue(ConfigurationHelper.ALM_AUTH_MODE, "Windows");
                machine.SetValue(ConfigurationHelper.PROXY_URL, "machine.local");
                machine.SetValue(ConfigurationHelper.PROXY_USER_DOMAIN, "MACHINE");
                try
                {
                    // AuthMode picks up the machine value, ReadProxyHost ignores it, and
                    // ReadProxyDomain prefers the user's value over the machine's.
                    Assert.Equal(AlmAuthenticationModes.Windows, new AlmAuthenticationSettings().AuthMode);
                    Assert.Null(AlmGeneralSettings.ReadProxyHost());
                    Assert.Equal("USER", AlmGeneralSettings.ReadProxyDomain());
                }
                finally
                {
                    machine.DeleteValue(ConfigurationHelper.ALM_AUTH_MODE);
                    machine.DeleteValue(ConfigurationHelper.PROXY_URL);
                    machine.DeleteValue(ConfigurationHelper.PROXY_USER_DOMAIN);
                }
            }
        }
    }
}
