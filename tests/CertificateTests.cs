/*
 * Checks that a client certificate kept in the credential store is found again in the current
 * user's MY store, and how lookups fail when the certificate or the record is wrong. Each test
 * runs against client.cer from the test output folder, added to the store by the constructor.
 * Dispose removes it, the record and the non-interactive registry subtree, so no state carries
 * into the next test.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using DRARORO.ALM.CredentialManager.ALMAuthSettings;
using DRARORO.ALM.CredentialManager.Internal.Helpers;
using Microsoft.Win32;
using Xunit;

namespace DRARORO.ALM.CredentialManager.Tests
{
    /// <summary>
    /// Each test starts with client.cer in the current user's MY store, as a program that installs
    /// a certificate would leave it, and removes it with its records afterwards.
    /// </summary>
    public class CertificateTests : IDisposable
    {
        // The record that AlmAuthenticationSettings.Certificate reads.
        const string Name = ConfigurationHelper.ALM_AUTH_CERTIFICATE;

        /// <summary>
        /// xUnit builds a new instance per test, so each test loads its own copy of the certificate
        /// file.
        /// </summary>
        readonly X509Certificate2 certificate =
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.cer"));

        public CertificateTests()
        {
            UseStore(store => store.Add(certificate));
        }

        public void Dispose()
        {
            UseStore(store => store.Remove(certificate));
            CredentialManager.RemoveCredential(Name);
            // throwOnMissingSubKey is false, so cleanup also works for tests that never wrote
            // under this path.
            Registry.CurrentUser.DeleteSubKeyTree(ConfigurationHelper.NONINTERACTIVE_SETTINGS_SUBPATH, false);
        }

        static void UseStore(Action<X509Store> action)
        {
            // Opened read-write so the same helper can both add and remove the certificate.
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            action(store);
            store.Close();
        }

        [Fact]
        public void KeepsAClientCertificateFoundByHashOrSerial()
        {
            // The record is written once and then resolved three ways: by hash, by serial number,
            // and through AlmAuthenticationSettings.Certificate, which reads the same record name.
            Assert.True(CredentialManager.TrySetCertificate(Name, certificate));

            Assert.Equal(certificate.Thumbprint, CredentialManager.GetCertificate(Name).Thumbprint);
            Assert.Equal(certificate.Thumbprint,
                         CredentialManager.GetCertificate(Name, CredentialFlags.TryFindCertificateBySerial).Thumbprint);
            Assert.True(CredentialManager.TryGetCertificate(Name, out var found));
            Assert.Equal(certificate.Thumbprint, found.Thumbprint);
            Assert.Equal(certificate.Thumbprint, new AlmAuthenticationSettings().Certificate.Thumbprint);
        }

        [Fact]
        public void CertificateNoLongerInTheStoreIsNotFound()
        {
            CredentialManager.SetCertificate(Name, certificate);
            // The record stays but its certificate is gone, so both hash and serial lookups must
            // report it as not found rather than invalid.
            UseStore(store => store.Remove(certificate));

            Assert.Throws<CredentialNotFoundException>(() => CredentialManager.GetCertificate(Name));
            Assert.Throws<CredentialNotFoundException>(
                () => CredentialManager.GetCertificate(Name, CredentialFlags.TryFindCertificateBySerial));
            Assert.False(CredentialManager.TryGetCertificate(Name, out _));
        }

        [Fact]
        public void PlainCredentialIsAnInvalidCertificateRecord()
        {
            // A username and password stored under the certificate name cannot describe a
            // certificate, which surfaces as a distinct exception from the not-found case.
            CredentialManager.SetCredential(Name, new NetworkCredential("alice", "secret"));

            Assert.Throws<CredentialRecordIsInvalidException>(() => CredentialManager.GetCertificate(Name));
            Assert.Throws<CredentialRecordIsInvalidException>(
                () => CredentialManager.GetCertificate(Name, CredentialFlags.TryFindCertificateBySerial));
        }

        [Fact]
        public void NonInteractiveCertificateComesFromTheKeptSerialWhenSwitchedOn()
        {
            const string path = ConfigurationHelper.NONINTERACTIVE_SETTINGS_SUBPATH;
            // The serial number is stored as raw bytes; without USE_CLIENT_CERTIFICATE set to Y
            // the non-interactive lookup still returns null.
            ConfigurationHelper.SetValue(path, ConfigurationHelper.CERTIFICATE_SERIAL_NUM,
                                         certificate.GetSerialNumber(), RegistryValueKind.Binary);
            Assert.Null(CredentialManager.GetNonInteractiveCertificate());

            ConfigurationHelper.SetValue(path, ConfigurationHelper.USE_CLIENT_CERTIFICATE, "Y", RegistryValueKind.String);
            Assert.Equal(certificate.Thumbprint, CredentialManager.GetNonInteractiveCertificate().Thumbprint);

            // Setting the switch to N turns the lookup off again even though the serial is still
            // stored.
            ConfigurationHelper.SetValue(path, ConfigurationHelper.USE_CLIENT_CERTIFICATE, "N", RegistryValueKind.String);
            Assert.Null(CredentialManager.GetNonInteractiveCertificate());
        }
    }
}
