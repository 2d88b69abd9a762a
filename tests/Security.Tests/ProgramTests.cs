/*
 * Tests the signing program end to end by launching its built assembly through dotnet with
 * positional arguments, then checking what it prints and the signature file it writes. Each test
 * gets a fresh temp directory, a newly generated self-signed certificate, a document and a
 * password-protected PFX of that certificate, all set up by the constructor. Tests that use the
 * certificate store add the certificate to the current user's personal store first. Dispose
 * removes it and deletes the directory. AssertSigned decodes the output as a detached CMS
 * signature over the document.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    // Runs the built program as its users do, on certificates and files that each test makes.
    public class ProgramTests : IDisposable
    {
        private const string Password = "secret";
        private readonly string dir = Directory.CreateTempSubdirectory("security-tests").FullName;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test signs with its own key, and the
        /// GUID in the subject stops a name lookup from matching certificates left by other runs.
        /// </summary>
        private readonly X509Certificate2 cert = MakeCertificate();
        private readonly string doc, pfx, sig;

        public ProgramTests()
        {
            doc = Path.Combine(dir, "doc.txt");
            pfx = Path.Combine(dir, "cert.pfx");
            sig = Path.Combine(dir, "doc.p7s");
            File.WriteAllText(doc, "a document to sign");
            // The PFX carries the private key under Password, which lets the file source sign
            // without the store.
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, Password));
        }

        public void Dispose()
        {
            using (var store = OpenStore())
            {
                // Without this, every test run would leave a certificate in the current user's
                // store.
                store.Remove(cert);
            }
            Directory.Delete(dir, true);
        }

        private static X509Certificate2 MakeCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Signer " + Guid.NewGuid().ToString("N") + ", O=Security Tests",
                rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts a day in the past, so the certificate is already valid when the
            // program signs.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        private static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        private void AddToStore()
        {
            using var store = OpenStore();
            store.Add(cert);
        }

        private static string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The program under test is expected in the test assembly's output directory.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Security.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Stdout is read to the end before WaitForExit, so a full pipe buffer cannot stall the
            // child.
            string console = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return console;
        }

        private void AssertSigned(string digestOid)
        {
            // True marks the content as detached: the signature file holds no document, so the
            // bytes of doc are supplied here and must match what was signed.
            var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(doc)), true);
            cms.Decode(File.ReadAllBytes(sig));
            // Passing true checks only the signature and builds no chain, which a self-signed
            // certificate would fail.
            cms.CheckSignature(true);
            Assert.Equal(digestOid, cms.SignerInfos[0].DigestAlgorithm.Value);
            // Assert.Single requires exactly one embedded certificate, and it must be the test
            // certificate.
            Assert.Equal(cert.Thumbprint, Assert.Single(cms.Certificates).Thumbprint);
        }

        [Fact]
        public void FileSourceSignsWithDefaultDigest()
        {
            // No source or digest is passed, so this tests the defaults, and a successful run
            // prints nothing.
            Assert.Equal("", Run(doc, pfx, Password, sig));
            AssertSigned("2.16.840.1.101.3.4.2.1");
        }

        [Fact]
        public void HashSourceFindsLowercaseSpacedThumbprint()
        {
            AddToStore();
            // Thumbprint is uppercase hex, so "3FA0…" becomes "3f a0 …", and the program must
            // accept both spaces and lowercase.
            string hash = BitConverter.ToString(Convert.FromHexString(cert.Thumbprint)).Replace("-", " ").ToLower();
            Run(doc, hash, "", sig, "HASH", "SHA1");
            AssertSigned("1.3.14.3.2.26");
        }

        [Fact]
        public void NameSourceFindsExactSubject()
        {
            AddToStore();
            Run(doc, cert.Subject, "", sig, "NAME", "SHA512");
            AssertSigned("2.16.840.1.101.3.4.2.3");
        }

        [Fact]
        public void ErrorsGoToConsoleAndOutputFile()
        {
            // Only two of the four required arguments.
            Assert.StartsWith("##ERROR: expecting 4 parameters", Run(doc, pfx));

            // The source and digest are both invalid: the console reports the source, while the
            // file holds the digest error.
            string console = Run(doc, pfx, Password, sig, "DISK", "MD5");
            Assert.Contains("##ERROR: unknown certificate source DISK", console);
            Assert.Equal("##ERROR: unknown digest algorithm MD5", File.ReadAllText(sig));

            AddToStore();
            // Uppercasing the GUID and names makes the lookup miss, which shows that NAME matching
            // is case-sensitive.
            string subject = cert.Subject.ToUpper();
            Run(doc, subject, "", sig, "NAME");
            Assert.Equal("##ERROR: Cannot find certificate " + subject + ".", File.ReadAllText(sig));

            // A wrong PFX password with the default file source.
            Run(doc, pfx, "wrong", sig);
            Assert.Equal("##ERROR: Pasword is invalid", File.ReadAllText(sig));
        }
    }
}
