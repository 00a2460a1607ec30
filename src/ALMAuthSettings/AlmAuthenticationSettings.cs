/*
 * Exposes the configured ALM authentication settings. The mode comes from a registry string under
 * the web gate settings path. The certificate and the username/password pair are read from the
 * credential store through CredentialManager under fixed record names.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

using DRARORO.ALM.CredentialManager.Internal.Helpers;

namespace DRARORO.ALM.CredentialManager.ALMAuthSettings
{
    public class AlmAuthenticationSettings
    {
        private string m_webgateSettingsRegistryPath =
            ConfigurationHelper.WEBGATE_SETTINGS_PATH;

        /// <summary>
        /// Reads the registry string on every access and parses it, with ALMCredentials passed as
        /// the fallback mode.
        /// </summary>
        public AlmAuthenticationModes AuthMode
        {
            get
            {
                return EnumHelper.ParseEnum<AlmAuthenticationModes>(
                    ConfigurationHelper.GetRegStrValue(m_webgateSettingsRegistryPath,
                                                       ConfigurationHelper.ALM_AUTH_MODE),
                    AlmAuthenticationModes.ALMCredentials);
            }
        }

        /// <summary>
        /// Every failure inside TryGetCertificate, such as a missing, disabled or malformed record,
        /// shows up here as null.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                if (CredentialManager.TryGetCertificate(ConfigurationHelper.ALM_AUTH_CERTIFICATE, out var result))
                {
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Gives null on any failure from TryGetCredential. A record that loads and is enabled
        /// gives its stored user, password and domain.
        /// </summary>
        public NetworkCredential LoginPassword
        {
            get
            {
                if (CredentialManager.TryGetCredential(ConfigurationHelper.ALM_AUTH_USERNAME_PASSWORD, out var result))
                {
                    return result;
                }
                return null;
            }
            
        }
    }
}
