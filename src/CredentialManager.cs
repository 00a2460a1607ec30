/*
 * Stores and reads certificates and username/password pairs as generic, local-computer records
 * through CredentialRecord, keyed by a target name. A certificate is stored by reference: the
 * record keeps its hash, serial, issuer and version attributes, and a read looks the certificate
 * up again by hash or by serial. Every read goes through GetActiveCredential, which loads the
 * record, checks its enable attribute and passes it to a converter. Failures go through
 * ProcessFault, which returns null under DontThrowExceptions and otherwise throws a
 * CredentialException type. The Try* wrappers turn any exception into false.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using DRARORO.ALM.CredentialManager.Internal;
using DRARORO.ALM.CredentialManager.Internal.Helpers;

namespace DRARORO.ALM.CredentialManager
{
    public static class CredentialManager
    {
        /// <summary>
        /// Finds the stored certificate again in the certificate stores and returns the first
        /// match. With DontThrowExceptions, a missing record, a disabled record, a missing
        /// attribute or an empty search result all return null instead of throwing.
        /// </summary>
        public static X509Certificate2 GetCertificate(string name,
                                                      CredentialFlags flags = CredentialFlags.None)
        {
            return GetActiveCredential(name, flags, cred =>
            {
                X509Certificate2Collection certificates = null;
                // Looks up by thumbprint by default. The TryFindCertificateBySerial flag switches
                // the lookup to the serial attribute.
                if (!flags.HasFlag(CredentialFlags.TryFindCertificateBySerial))
                {
                    if (!cred.Attributes.TryGetValue(ConfigurationHelper.HASH_ATTR_NAME, out var hash))
                        return cred.ProcessFault<X509Certificate2>(flags,
                                                                   typeof(CredentialRecordIsInvalidException),
                                                                   "Invalid credential store certificate record! Missed required attribute(s).");

                    // Formats the hash as lowercase hex pairs separated by spaces, for example
                    // {0xAB, 0x01} becomes "ab 01".
                    var hashHex = CredentialManagerHelpers.ByteArrayToHexString(hash);
                    certificates = ConfigurationHelper.FindCertificatesByHash(hashHex, false);
                }
                else
                {
                    if (!cred.Attributes.TryGetValue(ConfigurationHelper.SERIAL_ATTR_NAME, out var serial))
                        return cred.ProcessFault<X509Certificate2>(flags,
                                                                   typeof(CredentialRecordIsInvalidException),
                                                                   "Invalid credential store certificate record! Missed required attribute(s).");

                    // X509Certificate.GetSerialNumber returns the bytes in little-endian order, so
                    // they are reversed first. For example, stored {0x02, 0x01} becomes "01 02".
                    var serialHex = CredentialManagerHelpers.ByteArrayReversedToHexString(serial);
                    certificates =
                        ConfigurationHelper.FindCertificatesBySerialNumber(serialHex, false);
                }
                // A null collection and an empty collection are both reported as
                // CredentialNotFoundException.
                if (certificates == null || certificates.Count == 0)
                {
                    return cred.ProcessFault<X509Certificate2>(flags,
                                                               typeof(CredentialNotFoundException),
                                                               "Can't find certificate credential");
                }

                return certificates[0];
            });
        }
        
        /// <summary>
        /// Under DontThrowExceptions, GetCertificate can return null without throwing, so this can
        /// return true with a null outValue.
        /// </summary>
        public static bool TryGetCertificate(string name, out X509Certificate2 outValue, CredentialFlags flags = CredentialFlags.None)
        {
            try
            {
                outValue = GetCertificate(name, flags);
                return true;
            }
            catch (Exception)
            {
                outValue = null;
                return false;
            }
        }

        /// <summary>
        /// Writes a generic record that refers to the certificate rather than holding it. A later
        /// GetCertificate needs the hash attribute, or the serial attribute with
        /// TryFindCertificateBySerial. A null cert throws NullReferenceException before anything is
        /// saved.
        /// </summary>
        public static void SetCertificate(string name,
                                          X509Certificate2 cert,
                                          CredentialFlags flags = CredentialFlags.None)
        {
            using (var cred = new CredentialRecord())
            {
                cred.Type = CredentialType.Generic;
                cred.Target = name;
                cred.PersistenceType = PersistenceType.LocalComputer;
                cred.Username = "<Certificate>"; // writing certificate as credential
                cred.Description = "<Certificate>";
                cred.Attributes[ConfigurationHelper.HASH_ATTR_NAME] = cert.GetCertHash();
                // BitConverter.GetBytes(true) is the single byte {1}, which IsActiveRecord reads
                // as enabled.
                cred.Attributes[ConfigurationHelper.ENABLE_ATTR_NAME] = System.BitConverter.GetBytes(true);
                cred.Attributes[ConfigurationHelper.SERIAL_ATTR_NAME] = cert.GetSerialNumber();
                cred.Attributes[ConfigurationHelper.ISSUER_ATTR_NAME] = cert.IssuerName.RawData;
                // Stores the record version as the 4-byte little-endian form of a uint, and the
                // assembly version as a UTF-16 string.
                cred.Attributes[ConfigurationHelper.VERSION_ATTR_NAME] = BitConverter.GetBytes(ConfigurationInfo.SupportedCredentialRecordVersion);
                cred.Attributes[ConfigurationHelper.ALM_VERSION_ATTR_NAME] = System.Text.Encoding.Unicode.GetBytes(ConfigurationInfo.CurrentALMVersion.ToString());
                cred.Password = cert.SerialNumber;

                // Without DontThrowExceptions, a failed save throws a plain CredentialException,
                // because ProcessFault gets no exception type.
                if (!cred.Save())
                {
                    cred.ProcessFault<object>(flags);
                }
            }
        }

        /// <summary>
        /// Any exception, including one from a null cert, gives false. A failed save under
        /// DontThrowExceptions does not throw, so it still gives true.
        /// </summary>
        public static bool TrySetCertificate(string name,
                                             X509Certificate2 cert,
                                             CredentialFlags flags = CredentialFlags.None)
        {
            try
            {
                SetCertificate(name, cert, flags);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
     
        /// <summary>
        /// Saves user, password and domain as a generic local-computer record marked enabled. A
        /// null creds throws NullReferenceException.
        /// </summary>
        public static void SetCredential(string name,
                                         NetworkCredential creds,
                                         CredentialFlags flags = CredentialFlags.None)
        {
            using (var cred = new CredentialRecord())
            {
                cred.Target = name;
                cred.Type = CredentialType.Generic;
                cred.PersistenceType = PersistenceType.LocalComputer;
                cred.Username = creds.UserName;
                // The domain goes into TargetAlias, and GetCredential reads it back from there as
                // the domain.
                cred.TargetAlias = creds.Domain;
                cred.Password = creds.Password;
                cred.Attributes[ConfigurationHelper.ENABLE_ATTR_NAME] = System.BitConverter.GetBytes(true);
                cred.Attributes[ConfigurationHelper.VERSION_ATTR_NAME] = BitConverter.GetBytes(ConfigurationInfo.SupportedCredentialRecordVersion);
                cred.Attributes[ConfigurationHelper.ALM_VERSION_ATTR_NAME] = System.Text.Encoding.Unicode.GetBytes(ConfigurationInfo.CurrentALMVersion.ToString());

                if (!cred.Save())
                {
                    cred.ProcessFault<object>(flags);
                }
            }
        }

        /// <summary>
        /// Reads the certificate through ConfigurationHelper with the non-interactive settings
        /// subpath instead of a credential store record.
        /// </summary>
        public static X509Certificate2 GetNonInteractiveCertificate()
        {
            return ConfigurationHelper.GetCertificate(ConfigurationHelper.NONINTERACTIVE_SETTINGS_SUBPATH);
        }

        /// <summary>
        /// Maps any exception from SetCredential to false. A save failure under DontThrowExceptions
        /// still returns true.
        /// </summary>
        public static bool TrySetCredential(string name,
                                            NetworkCredential creds,
                                            CredentialFlags flags = CredentialFlags.None)
        {
            try
            {
                SetCredential(name, creds, flags);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a NetworkCredential from Username, Password and TargetAlias, the reverse of
        /// SetCredential. A missing or disabled record throws, or returns null under
        /// DontThrowExceptions.
        /// </summary>
        public static NetworkCredential GetCredential(string name,
                                                       CredentialFlags flags = CredentialFlags.None)
        {
            return GetActiveCredential(name, flags,
                                       cred => new NetworkCredential(cred.Username,
                                                                     cred.Password,
                                                                     cred.TargetAlias));
        }

        public static bool TryGetCredential(string name, out NetworkCredential outValue, CredentialFlags flags = CredentialFlags.None)
        {
            try
            {
                outValue = GetCredential(name, flags);
                return true;
            }
            catch (Exception)
            {
                outValue = null;
                return false;
            }
        }

        /// <summary>
        /// Turns the stored enable attribute on or off. The record has to load first, and then only
        /// that attribute is overwritten before saving. The method returns false only when
        /// DontThrowExceptions suppresses a load or save failure; otherwise those failures throw.
        /// </summary>
        public static bool EnableCredential(string name, bool isEnabled = true, CredentialFlags flags = CredentialFlags.None)
        {
            using (var cred = new CredentialRecord())
            {
                cred.Target = name;
                cred.Type = CredentialType.Generic;
                cred.PersistenceType = PersistenceType.LocalComputer;
                if (!cred.Load())
                {
                    cred.ProcessFault<object>(flags);
                    return false;
                }
                // Writes {1} for true and {0} for false, which are the values IsActiveRecord
                // tests.
                cred.Attributes[ConfigurationHelper.ENABLE_ATTR_NAME] = BitConverter.GetBytes(isEnabled);
                if (!cred.Save())
                {
                    cred.ProcessFault<object>(flags);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets only Target, so Type and PersistenceType keep the CredentialRecord defaults. The
        /// method returns the result of Delete directly.
        /// </summary>
        public static bool RemoveCredential(string name)
        {
            using (var cred = new CredentialRecord())
            {
                cred.Target = name;
                return cred.Delete();
            }
        }

        /// <summary>
        /// Returns false when the record cannot load. Flags are always None here, so the enable
        /// attribute is always checked.
        /// </summary>
        public static bool IsEnabled(string name)
        {
            using (var cred = new CredentialRecord())
            {
                cred.Target = name;
                cred.Type = CredentialType.Generic;
                cred.PersistenceType = PersistenceType.LocalComputer;
                return cred.Load() && IsActiveRecord(cred, CredentialFlags.None);
            }
        }

        /// <summary>
        /// Records without the enable attribute count as enabled. So does an empty byte array.
        /// Otherwise the first byte decides: {0} means disabled, and any other value means enabled.
        /// </summary>
        static bool IsActiveRecord(CredentialRecord cred, CredentialFlags flags)
        {
            if (flags.HasFlag(CredentialFlags.IgnoreIsEnabledAttribute))
                return true;
            if (!cred.Attributes.TryGetValue(ConfigurationHelper.ENABLE_ATTR_NAME, out var rawIsEnabled))
                return true;
            return rawIsEnabled.Length == 0 || rawIsEnabled[0] != 0;
        }

        private static T GetActiveCredential<T>(string name,
                                                CredentialFlags flags,
                                                Func<CredentialRecord, T> converter)
            where T : class
        {
            using (var cred = new CredentialRecord())
            {
                cred.Target = name;
                cred.Type = CredentialType.Generic;
                cred.PersistenceType = PersistenceType.LocalComputer;
                // A disabled record fails the same way as a missing one: ProcessFault without a
                // type, so a plain CredentialException rather than CredentialIsDisabledException.
                if (!cred.Load() || !IsActiveRecord(cred, flags))
                {
                    return cred.ProcessFault<T>(flags);
                }

                // The converter runs while the record is still inside the using block, so it must
                // read what it needs before the record is disposed.
                return converter(cred);
            }
        }

        /// <summary>
        /// Values stamped into every record that SetCertificate and SetCredential write.
        /// CurrentALMVersion is taken from this assembly's version.
        /// </summary>
        public static class ConfigurationInfo
        {
            public static readonly uint SupportedCredentialRecordVersion = 14000;
            public static readonly System.Version CurrentALMVersion = typeof(ConfigurationInfo).Assembly.GetName().Version;
        }

        /// <summary>
        /// Either returns null when DontThrowExceptions is set, or throws. It never returns
        /// normally otherwise. This is why callers can write "return
        /// cred.ProcessFault&lt;T&gt;(flags)".
        /// </summary>
        internal static T ProcessFault<T>(this CredentialRecord cred,
                                          CredentialFlags flags,
                                          Type exceptionType = null,
                                          string message = null)
            where T : class
        {
            if (flags.HasFlag(CredentialFlags.DontThrowExceptions))
            {
                return null;
            }

            // Adds the record's Target and Type to the message. A null message still gives the
            // text after a leading space.
            string exceptionMessage =
                $"{message} {Environment.NewLine} Record name: {cred.Target}\nType: {cred.Type}";

            // exceptionType must have a constructor that takes one string and must derive from
            // CredentialException. Any other type fails in Activator or in the cast instead of
            // throwing the intended exception.
            var exception = (exceptionType == null)
                ? (CredentialException)Activator.CreateInstance(typeof(CredentialException), exceptionMessage)
                : (CredentialException)Activator.CreateInstance(exceptionType, exceptionMessage);

            throw exception;
        }
    }
}
