/*
 * Tests explicit and implicit TLS against TestServer using certificates made at run time.
 * Certificates is an xUnit class fixture shared by every TlsTests test. It creates a CA, adds it
 * to the current user's root store, and writes a CA-signed and a self-signed server certificate,
 * each with its private key, into PEM files. Its Dispose removes the CA and the folder. Each test
 * starts the server with one of the PEM files: the signed one must allow transfers, and the
 * self-signed one must make Connect fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Valmebex.Communications.FTP;
using Valmebex.Communications.FTP.Storage;
using Xunit;

namespace Valmebex.Communications.FTP.Tests
{
    /// <summary>
    /// A CA that the current user trusts for the run, the server certificates for 127.0.0.1 in
    /// PEM files for the test server: one that the CA signs, and a self-signed one.
    /// </summary>
    public sealed class Certificates : IDisposable
    {
        private readonly X509Certificate2 m_Authority;

        public Certificates()
        {
            Folder = Directory.CreateTempSubdirectory("ftpcerts").FullName;
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=FTP test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints mark a CA with no path-length limit, and key usage allows
            // certificate signing; both extensions are critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            // The CA is valid two days either side of now. Each server certificate spans from one
            // day before to one day after, which fits inside the issuer's range as Create
            // requires.
            using var authority = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddDays(2));
            // Reloading from RawData keeps a certificate without the private key that outlives the
            // disposed authority. This is the instance added to the store and later removed.
            m_Authority = X509CertificateLoader.LoadCertificate(authority.RawData);
            Trusted = WriteServerPem("trusted.pem", authority);
            Untrusted = WriteServerPem("untrusted.pem", null);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(m_Authority);
            }
        }

        public string Folder { get; private set; }
        public string Trusted { get; private set; }
        public string Untrusted { get; private set; }

        private string WriteServerPem(string name, X509Certificate2 issuer)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            var from = DateTimeOffset.Now.AddDays(-1);
            using var certificate = issuer == null
                ? request.CreateSelfSigned(from, from.AddDays(2))
                : request.Create(issuer, from, from.AddDays(2), Guid.NewGuid().ToByteArray());
            string path = Path.Combine(Folder, name);
            // The certificate and its PKCS#8 private key share one PEM file, which is passed to
            // the server as --certfile.
            File.WriteAllText(path, certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
            return path;
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(m_Authority);
            }
            Directory.Delete(Folder, true);
        }
    }

    public class TlsTests : IClassFixture<Certificates>
    {
        private readonly Certificates m_Certificates;

        public TlsTests(Certificates certificates)
        {
            m_Certificates = certificates;
        }

        [Fact]
        public void ExplicitTlsStoresListsAndRetrieves()
        {
            using var server = new TestServer("--certfile", m_Certificates.Trusted);
            var log = new List<string>();
            // With security on and SSLSecurity set to Tls, the client is expected to send AUTH TLS
            // and PROT P, which the log assertions below check.
            var client = server.Connect(s => { s.UseSecurity = true; s.SSLSecurity = SecurityProtocolType.Tls; }, log);
            byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();

            Assert.True(client.Store("/secret.bin", new MemoryStream(bytes)));
            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            Assert.Equal("secret.bin", Assert.Single(listing).Name);
            var back = new MemoryStream();
            Assert.True(client.Retrieve("/", "secret.bin", back));

            Assert.Equal(bytes, back.ToArray());
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(server.Home, "secret.bin")));
            Assert.Contains("Command AUTH TLS", log);
            Assert.Contains("Command PROT P", log);

            server.Connect(s => { s.UseSecurity = true; s.ServerName = "ftp://" + server.Host + "/"; });
            // A server limited to TLS 1.3 must still accept the client when SSLSecurity is left
            // unset.
            using var modern = new TestServer("--certfile", m_Certificates.Trusted, "--tls13-only");
            Assert.True(modern.Connect(s => s.UseSecurity = true).ListDirectory(out listing));
        }

        [Fact]
        public void ImplicitTlsConnectsAndLists()
        {
            using var server = new TestServer("--certfile", m_Certificates.Trusted, "--implicit");
            File.WriteAllText(Path.Combine(server.Home, "a.txt"), "x");
            // Port 1 lets the connection succeed only if implicit TLS dials SSLPort, which
            // Settings sets to the server's port. SSLSecurity set to Ssl3 must not stop it.
            var client = server.Connect(s => { s.UseSecurity = true; s.SSLSecurity = SecurityProtocolType.Ssl3; s.Port = 1; });

            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            Assert.Equal("a.txt", Assert.Single(listing).Name);
        }

        [Fact]
        public void UntrustedCertificateFailsConnect()
        {
            using var server = new TestServer("--certfile", m_Certificates.Untrusted);
            var settings = server.Settings();
            settings.UseSecurity = true;
            var client = new FtpClient(settings);

            // Validation of the self-signed certificate fails, so Connect returns false and the
            // client stays disconnected.
            Assert.False(client.Connect());
            Assert.False(client.IsConnected);
        }
    }
}
