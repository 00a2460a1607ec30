using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DRARORO.ALM.CredentialManager.Internal.Helpers
{
    internal class ConfigurationHelper
    {
        #region // const //
        /// <summary>
        /// GetRegBoolValue compares only against ON, case ignored, so OFF and any other non-empty
        /// text read as false.
        /// </summary>
        public const string ON = "Y";
        public const string OFF = "N";

        public const string DOMAIN_USER_FORMAT_STR = "{0}\\{1}";

        public const string DEFAULT_PROXY_URL = "localhost";
        public const int    DEFAULT_PROXY_PORT = 7777;

        public const string WEB_CLNT_DEBUG_PATH = @"Software\Mercury Interactive\TestDirector\WEB_CLNT_DEBUG";

        /// <summary>
        /// The ALM_* and CLIENT_CERTIFICATE names below, and GetStringNameForAlmOption, all start
        /// with this prefix.
        /// </summary>
        public const string COMPANY_PREFIX = "IXVEVO:";

        public const string WEBGATE_SETTINGS_PATH = @"Software\Mercury Interactive\TestDirector\WEB";
        /// <summary>
        /// ShouldFilterCertificates and LoadSecurityNetworkProtocolType append this subkey to a
        /// caller's path to reach FilterCertificates and SslType.
        /// </summary>
        public const string QCCH_SETTINGS_SUBPATH = "QCCH";
        public const string INTERACTIVE_SETTINGS_SUBPATH = "InteractiveMode";
        public const string NONINTERACTIVE_SETTINGS_SUBPATH = "NonInteractiveMode";

        public const string OBFUSCATE_TOKEN = "ObfuscationTokenHere";

        public const string SSL_TYPE = "SslType";

        public const string ADD_BASIC_AUTH_HEADER = "AddBasicAuthHeader";
        public const string FORCE_ADD_BASIC_AUTH_HEADER = "ForceAddBasicAuthHeader";

        // proxy credential name
        public const string PROXY_CREDENTIAL_NAME     = @"IXVEVO:ProxyUser";

        public const string PROXY_URL                 = "Proxy";
        public const string PROXY_PORT                = "ProxyPort";
        public const string USE_PROXY                 = "UseQTProxy";
        public const string USE_IE_PROXY              = "UseIEProxy";
        public const string BYPASS_PROXY              = "ByPathProxy";
        public const string PROXY_USER_NAME           = "ProxyAuthUser";
        public const string PROXY_USER_DOMAIN         = "ProxyDomain";
        public const string PROXY_USER_PASSWORD       = "ProxyAuthPswrd";
        public const string OPEN_PROXY_DIALOG         = "OpenProxyDialog";

        // IIS credential name
        public const string IIS_CREDENTIAL_NAME     = "IXVEVO:IISUser";
      
        public const string IIS_USER_NAME           = "IISAuthUser";
        public const string IIS_USER_DOMAIN         = "IISDomain";
        public const string IIS_USER_PASSWORD       = "IISAuthPswrd";
        public const string OPEN_IIS_DIALOG         = "OpenIISDialog";

        /// <summary>
        /// Read as binary data by GetCertificate, then byte-reversed into a spaced hex serial
        /// number.
        /// </summary>
        public const string CERTIFICATE_SERIAL_NUM  = "CertificateSerialNumber";
        public const string CERTIFICATE_ISSUER      = "CertificateIssuer";
        public const string CERTIFICATE_SUBJECT     = "CertificateSubject";
        /// <summary>
        /// Y/N value; GetCertificate returns null unless it reads as Y.
        /// </summary>
        public const string USE_CLIENT_CERTIFICATE  = "UseClientCertification";
        /// <summary>
        /// Y/N value under the QCCH subkey; an absent or empty value counts as Y.
        /// </summary>
        public const string FILTER_CERTIFICATES     = "FilterCertificates";

        public const string CONNECTION_TIMEOUT      = "CONNECTION_TIMEOUT";
        public const string ACCEPT_COMPRESSED_RESPONSE = "AcceptCompressedResponse";

        public const string USER_AGENT        = "USER_AGENT" ; // used to set whether User Agent header is sent or not! 
        public const string USER_AGENT_OFF    = "0";          // OFF by default (So User Agent is not sent)
        public const string USER_AGENT_ON     = "1";          // ON if specified by the user!
 
        public const string CLIENT_LOG_PATH             = "PATH";
        public const string CLIENT_LOG_DEBUG            = "DEBUG";
        public const string CLIENT_LOG_MASK             = "MASK";
        public const string CLIENT_LOG_STYLE            = "STYLE";
        public const string CLIENT_LOG_NONE_VALUE       = "None";
        public const string CLIENT_LOG_ALL_VALUE        = "ALL";
        public const string CLIENT_LOG_STYLE_DEFAULT_VALUE = "HTML";

        /// <summary>
        /// Built by const concatenation with COMPANY_PREFIX, so changing the prefix renames all
        /// three.
        /// </summary>
        public const string ALM_AUTH_MODE               = COMPANY_PREFIX + "ALM:AuthMode";
        public const string ALM_AUTH_USERNAME_PASSWORD  = COMPANY_PREFIX + "ALM:UsernamePassword";
        public const string ALM_AUTH_CERTIFICATE        = COMPANY_PREFIX + "ALM:Certificate";

        public const string CREDS_WEBCLIENT_MODE_PREFIX = "WebClientMode";

        //needed for the temporary fix to retrieve and use client certificates during login
        public const string CLIENT_CERTIFICATE           = COMPANY_PREFIX + "ClientCertificate";

        //settings for the embedded web browser (QCOLs)
        public const string IGNORE_SECURITY_FLAGS       = "IgnoreSecurityFlags";
        public const string AUTOLOGON_SECURITY_LEVEL    = "AutoLogonSecurityLevel";

        //define xml names for serialization/deserialization
        public const string ENABLE_ATTR_NAME = "isEnabled";
        public const string HASH_ATTR_NAME = "Hash";
        public const string ISSUER_ATTR_NAME = "Issuer";
        public const string SERIAL_ATTR_NAME = "Serial";
        public const string VERSION_ATTR_NAME = "Version";
        public const string ALM_VERSION_ATTR_NAME = "ALMVersion";
        #endregion

        #region // Methods //
        /// <summary>
        /// Opens the per-user key writable and removes the value, doing nothing if the key or value
        /// is absent; a machine-wide value of the same name is untouched, so GetValue may still
        /// return it afterward.
        /// </summary>
        public static void DeleteValue(string path, string key)
        {
            using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(path, true))
            {
                if (subkey != null)
                    subkey.DeleteValue(key, false);
            }
        }


        /// <summary>
        /// Registry.SetValue creates the key path if needed, and the full path must begin with the
        /// HKEY_CURRENT_USER root name, which is why it is combined here, with the registry's own
        /// separator rather than the file system's.
        /// </summary>
        public static void SetValue(string path, string key, object value, RegistryValueKind valueKind)
        {
            // Only the per-user hive is written, so the new value takes precedence over any
            // machine-wide one in GetValue.
            string fullpath = Registry.CurrentUser.Name + @"\" + path;
            Microsoft.Win32.Registry.SetValue(fullpath, key, value, valueKind);
        }


        /// <summary>
        /// Returns a non-null per-user value if one exists; otherwise reads the machine hive, which
        /// yields defaultValue when that key lacks the value, and returns defaultValue when neither
        /// key exists.
        /// </summary>
        public static object GetValue(string path, string key, object defaultValue)
        {
            object value;

            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(path, false))
            {
                if (rk != null)
                {
                    // If the key does not exist then value = nothing                                
                    value = rk.GetValue(key);

                    // if exists return
                    if (value != null)
                        return value;
                }
            }
            
            // Also reached when the per-user key exists but lacks this value, so user settings
            // override machine settings one value name at a time.
            using (RegistryKey lmKey = Registry.LocalMachine.OpenSubKey(path, false))
            {
                if (lmKey != null)
                {
                    return lmKey.GetValue(key, defaultValue);
                }
            }

            return defaultValue;
        }


        /// <summary>
        /// Non-string data such as a DWORD or binary value fails the as-cast and gives null, which,
        /// like an empty string, is replaced by defaultValue.
        /// </summary>
        public static string GetRegStrValue(string path, string key, string defaultValue)
        {
            string value = GetValue(path, key, defaultValue) as string;

            if (String.IsNullOrEmpty(value))
                return defaultValue;

            return value;
        }

        public static string GetRegStrValue(string path, string key)
        {
            return GetRegStrValue(path, key, string.Empty);
        }

        /// <summary>
        /// Missing or empty values give defaultValue; otherwise only Y in any case is true, so "N",
        /// "yes" or "1" all read false.
        /// </summary>
        public static bool GetRegBoolValue(string path, string key, bool defaultValue)
        {
            string strValue = GetRegStrValue(path, key, string.Empty);
            if (string.IsNullOrEmpty(strValue))
                return defaultValue;

            return ON.Equals(strValue, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Expects the number stored as text: "30" gives 30, while "abc", an empty value or a DWORD
        /// (not a string) gives defaultValue.
        /// </summary>
        public static int GetRegIntValue(string path, string key, int defaultValue)
        {
            string strValue = GetRegStrValue(path, key);

            int value;
            if (!String.IsNullOrEmpty(strValue) && Int32.TryParse(strValue, out value))
                return value;

            return defaultValue;
        }

        /// <summary>
        /// Yields null when the value is absent or not binary, since the string.Empty default fails
        /// the byte[] cast.
        /// </summary>
        public static byte[] GetRegByteArrayValue(string path, string key)
        {
            return GetValue(path, key, string.Empty) as byte[];
        }

        public static string GetRegDeobfuscatedStrValue(string path, string key)
        {
            string obfValue = GetRegStrValue(path, key);
            return Deobfuscate(obfValue);
        }

        /// <summary>
        /// Works on the bytes of value in the system default encoding, producing one char per byte.
        /// </summary>
        public static string Deobfuscate(string value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            byte[] lCharArray = Encoding.Default.GetBytes(value);
            var    retCharArray = new char[lCharArray.Length];
            int    lTokenPos = 0;
            int    lValueIndex;
            
            //skip the last byte - \0
            for (lValueIndex = 0; lValueIndex < lCharArray.Length - 1; lValueIndex++)
            {
                char c;
                if (lTokenPos == OBFUSCATE_TOKEN.Length - 1)
                {
                    c = (char)lCharArray[lValueIndex];
                }
                else
                {
                    int wChar = lCharArray[lValueIndex];
                    c = (char)(wChar - OBFUSCATE_TOKEN[lTokenPos]);
                }

                retCharArray[lValueIndex] = c;

                lTokenPos++;

                // Wraps the position so the token repeats along the value.
                if (lTokenPos == OBFUSCATE_TOKEN.Length)
                    lTokenPos = 0;
            }

            // After the loop lValueIndex is the last index, so the final byte is copied unchanged;
            // for a one-byte value the loop never runs and only this copy happens.
            retCharArray[lValueIndex] = (char)lCharArray[lValueIndex];

            return new string(retCharArray);
        }


        /// <summary>
        /// Encodes value as UTF-8, adds the cycling token's chars to every byte except those at the
        /// token's last position and the final byte, keeps each sum's low byte, and turns the bytes
        /// back into text with the system default encoding.
        /// </summary>
        public static string Obfuscate(string value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            byte[] valueArray    = Encoding.UTF8.GetBytes(value);
            var    returnArray   = new byte[valueArray.Length];
            int    lTokenPos     = 0;
            int lValueIndex;

            //skip the last byte - \0
            for (lValueIndex = 0; lValueIndex < valueArray.Length - 1; lValueIndex++)
            {
                int lOrdChVal;
                if (lTokenPos == OBFUSCATE_TOKEN.Length - 1)
                {
                    lOrdChVal = valueArray[lValueIndex];
                }
                else
                {
                    int wChar = valueArray[lValueIndex];
                    lOrdChVal = wChar + OBFUSCATE_TOKEN[lTokenPos];
                }

                // Masking keeps only the low eight bits: a byte 200 plus a token char 100 is 300,
                // stored as 44.
                returnArray[lValueIndex] = (byte)(lOrdChVal & 0xFF);

                lTokenPos++;

                if (lTokenPos == OBFUSCATE_TOKEN.Length)
                    lTokenPos = 0;
            }

            returnArray[lValueIndex] = valueArray[lValueIndex];

            return Encoding.Default.GetString(returnArray);
        }

        #region // Certificate methos //
        /// <summary>
        /// Looks under the QCCH subkey of path; an absent or empty setting keeps filtering on.
        /// </summary>
        public static bool ShouldFilterCertificates(string path)
        {
            string fullPath = Path.Combine(path, QCCH_SETTINGS_SUBPATH);
            return GetRegBoolValue(fullPath, FILTER_CERTIFICATES, true);
        }


        /// <summary>
        /// Returns null when client certificates are off, the serial number is missing or empty, or
        /// nothing in the store matches; otherwise the first match.
        /// </summary>
        public static X509Certificate2 GetCertificate(string path)
        {
            bool useClientCertificate = GetRegBoolValue(path, USE_CLIENT_CERTIFICATE, false);
            if (!useClientCertificate)
                return null;

            byte[] certificateSNBA = GetRegByteArrayValue(path, CERTIFICATE_SERIAL_NUM);
            if (certificateSNBA == null || certificateSNBA.Count() == 0)
                return null;

            // E.g. stored bytes 01 AB become "AB 01", which FindCertificates strips to AB01.
            string bsSerialNum = ByteArrayReversedToString(certificateSNBA);

            // validOnly is false, so expired or untrusted certificates can match too.
            X509Certificate2Collection certificates = FindCertificatesBySerialNumber(bsSerialNum, false);

            // return the first valid certificate.
            if (certificates.Count > 0)
                return certificates[0];

            return null;
        }

        public static X509Certificate2Collection FindCertificatesBySubject(string subject, bool validOnly)
        {
            return FindCertificates(X509FindType.FindBySubjectName, subject, validOnly);
        }

        public static X509Certificate2Collection FindCertificatesByHash(string hash, bool validOnly)
        {
            return FindCertificates(X509FindType.FindByThumbprint, hash, validOnly);
        }

        public static X509Certificate2Collection FindCertificatesBySerialNumber(string serialNumber, bool validOnly)
        {
            return FindCertificates(X509FindType.FindBySerialNumber, serialNumber, validOnly);
        }

        public static X509Certificate2Collection FindCertificates(X509FindType findType, string findValue, bool validOnly)
        {
            // Searches the current user's personal (MY) store; with OpenExistingOnly, Open throws
            // instead of creating a missing store.
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            // Hash and serial come as hex pairs split by spaces; the search takes the digits alone.
            if (findType == X509FindType.FindByThumbprint || findType == X509FindType.FindBySerialNumber)
                findValue = findValue.Replace(" ", string.Empty);
            // Close in finally releases the store even if Open or Find throws.
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                return store.Certificates.Find(findType, findValue, validOnly);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Reverses byte order and formats hex pairs split by spaces, e.g. {0x01, 0x02, 0xFF} gives
        /// "FF 02 01"; an empty array gives an empty string.
        /// </summary>
        public static string ByteArrayReversedToString(byte[] ba)
        {
            byte[] reversedArray  = ba.Reverse().ToArray();
            string str            = BitConverter.ToString(reversedArray);

            return str.Replace("-", " ");
        }

        /// <summary>
        /// Reads SslType under the QCCH subkey of path and parses it as SecurityProtocolType names,
        /// case ignored; an absent, empty or unparsable value yields TLS 1.0, 1.1 and 1.2 combined.
        /// </summary>
        public SecurityProtocolType LoadSecurityNetworkProtocolType(string path)
        {
            var qcchpath = Path.Combine(path, QCCH_SETTINGS_SUBPATH);
            SecurityProtocolType retVal;
            string result = ConfigurationHelper.GetRegStrValue(qcchpath, ConfigurationHelper.SSL_TYPE);
            if (Enum.TryParse(result, true, out retVal)) return retVal;
            else return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        #endregion

        #region // alm option name and alm login option name //
        /// <summary>
        /// For example, optionName "Mode" with subsystem "ALM:" gives "IXVEVO:ALM:Mode". No
        /// separator is added between subsystem and optionName.
        /// </summary>
        public static string GetStringNameForAlmOption(string optionName, string subsystem)
        {
            return new StringBuilder().AppendFormat("{0}{1}{2}", COMPANY_PREFIX, subsystem, optionName).ToString();
        }
        #endregion  
        #endregion
    }
}
