/*
 * Reads general client settings, such as proxy, security flags, auto-logon level and web server
 * account, from registry values under the web gate settings path. Each read goes through
 * ConfigurationReader.GetConfigValue, which looks in the current user hive before the local
 * machine hive, converts the raw value to the requested type and returns a default when the value
 * is absent or does not convert. Stored password strings go through a ConfigurationHelper call
 * before use. Proxy credentials are the one exception: they come from the credential store through
 * CredentialManager.
 */
using System;
using System.Net;

using DRARORO.ALM.CredentialManager;
using DRARORO.ALM.CredentialManager.ALMSettings;
using DRARORO.ALM.CredentialManager.Internal.Helpers;

using Microsoft.Win32;

namespace DRARORO.ALM.CredentialManager.Settings
{
    public static class AlmGeneralSettings
    {
        /// <summary>
        /// IgnoreSecurityFlags has no dedicated conversion branch, so only the final cast can
        /// succeed. A string registry value throws there and gives Default.
        /// </summary>
        public static IgnoreSecurityFlags ReadIgnoreSecurityFlags()
        {
            return ConfigurationReader.GetConfigValue<IgnoreSecurityFlags>(nameof(IgnoreSecurityFlags),
                                                                           IgnoreSecurityFlags.Default);
        }

        public static AutologonSecurityLevel ReadAutoLogonSecurityLevel()
        {
            return ConfigurationReader.GetConfigValue(ConfigurationHelper.AUTOLOGON_SECURITY_LEVEL,
                                                      AutologonSecurityLevel.Low);
        }

        public static string ReadProxyHost()
        {
            return ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.PROXY_URL);
        }

        /// <summary>
        /// A missing value gives 0, the default of int. So does a string that does not parse as a
        /// number, such as "abc".
        /// </summary>
        public static int ReadProxyPort()
        {
            return ConfigurationReader.GetConfigValue<int>(ConfigurationHelper.PROXY_PORT);
        }

        public static string ReadProxyUser()
        {
            return ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.PROXY_USER_NAME);
        }

        /// <summary>
        /// A missing value reaches the conversion as null. What comes back in that case depends on
        /// ConfigurationHelper.
        /// </summary>
        public static string ReadProxyUserPassword()
        {
            string proxyPasswordHex = ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.PROXY_USER_PASSWORD);
            return ConfigurationHelper.Deobfuscate(proxyPasswordHex);
        }

        public static string ReadProxyDomain()
        {
            return ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.PROXY_USER_DOMAIN);
        }

        /// <summary>
        /// Uses DontThrowExceptions, so a missing or disabled record gives null instead of an
        /// exception.
        /// </summary>
        public static NetworkCredential ReadProxyCredentials()
        {
            return CredentialManager.GetCredential(ConfigurationHelper.PROXY_CREDENTIAL_NAME, CredentialFlags.DontThrowExceptions);
        }

        /// <summary>
        /// Returns null when no user name is configured. The domain is not part of this credential
        /// and is read separately by GetWebServerDomain.
        /// </summary>
        public static NetworkCredential GetWebServerCredentials()
        {
            var username = ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.IIS_USER_NAME);
            if (!string.IsNullOrEmpty(username))
            {
                var passwordHex = ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.IIS_USER_PASSWORD);
                var password = ConfigurationHelper.Deobfuscate(passwordHex);
                return new NetworkCredential(username, password);
            }
            return null;
        }

        public static string GetWebServerDomain()
        {
            return ConfigurationReader.GetConfigValue<string>(ConfigurationHelper.IIS_USER_DOMAIN);
        }

        /// <summary>
        /// The settings are checked in a fixed order, and the first one that is true wins. For
        /// example, with both USE_PROXY and BYPASS_PROXY true, the result is UseCustomProxy. When
        /// all three are false or missing, the system proxy is used.
        /// </summary>
        public static ProxyType ReadProxyType()
        {
            if (ConfigurationReader.GetConfigValue(ConfigurationHelper.USE_PROXY, false))
            {
                return ProxyType.UseCustomProxy;
            }

            if (ConfigurationReader.GetConfigValue(ConfigurationHelper.USE_IE_PROXY, false))
            {
                return ProxyType.UseSystemProxy;
            }

            if (ConfigurationReader.GetConfigValue(ConfigurationHelper.BYPASS_PROXY, false))
            {
                return ProxyType.BypassProxy;
            }

            return ProxyType.UseSystemProxy;
        }

        internal static class ConfigurationReader
        {
            /// <summary>
            /// If the key exists under the current user hive, its value is returned even when it is
            /// null. So a value present only under the local machine hive is not read whenever the
            /// current user key exists.
            /// </summary>
            internal static object GetRegistryValue(string path, string key)
            {
                using (var currentUserKey = Registry.CurrentUser.OpenSubKey(path, false))
                {
                    if (currentUserKey != null)
                    {
                        return currentUserKey.GetValue(key);
                    }
                }
                using (var localmachineKey = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    return localmachineKey?.GetValue(key);
                }
            }

            /// <summary>
            /// Used only to match boolean strings. Comparison follows the current culture and
            /// ignores case.
            /// </summary>
            static readonly StringComparer boolStrComparer = StringComparer.CurrentCultureIgnoreCase;

            /// <summary>
            /// Tries the conversions in order: exact type match, then int, string, bool and uint,
            /// then a plain cast. Any exception in conversion, such as a FormatException, gives
            /// defaultValue. For example, a string value "8080" read as int gives 8080.
            /// </summary>
            internal static T GetConfigValue<T>(string key, T defaultValue = default(T))
            {
                var rawValue = GetRegistryValue(ConfigurationHelper.WEBGATE_SETTINGS_PATH, key);
                if (rawValue == null)
                {
                    return defaultValue;
                }
                try
                {
                    if (rawValue.GetType() == typeof(T))
                    {
                        return (T) rawValue;
                    }
                    if (typeof(T) == typeof(int))
                    {
                        return (T) (object) Convert.ToInt32(rawValue);
                    }
                    if (typeof(T) == typeof(string))
                    {
                        return (T) (object) Convert.ToString(rawValue);
                    }
                    // Only the strings "y", "true" and "1", in any case, give true. A numeric
                    // registry value such as a DWORD of 1 is not a string and compares unequal, so
                    // it gives false.
                    if (typeof(T) == typeof(bool))
                    {
                        return (T) (object) (boolStrComparer.Equals("y", rawValue) ||
                                     boolStrComparer.Equals("true", rawValue) ||
                                     boolStrComparer.Equals("1", rawValue));
                    }
                    if (typeof(T) == typeof(uint))
                    {
                        return (T) (object) Convert.ToUInt32(rawValue);
                    }
                    // Used for types without a branch, such as enums. It succeeds only when the
                    // boxed value can be unboxed to T, and anything else goes to the catch.
                    return (T) rawValue;
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            }
        }

        /// <summary>
        /// The result of ReadProxyType, chosen from three registry switches.
        /// </summary>
        public enum ProxyType
        {
            UseCustomProxy,
            UseSystemProxy,
            BypassProxy
        }
    }
    
    
}
