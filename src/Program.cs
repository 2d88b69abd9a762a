/*
 * Signs a file with a detached CMS/PKCS#7 signature and writes the encoded signature to an output
 * file. Arguments are the content file, a certificate locator, a password, the output path, and
 * optionally the certificate source (FILE, HASH or NAME) and the digest name. FILE loads the
 * certificate from a file with the password. HASH and NAME search the current user's personal
 * store. Each failure prints a "##ERROR" line and also writes it to the output path when one was
 * given.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;


namespace xfrxnet
{
    class Program
    {
        /// <summary>
        /// Returns the first certificate in the current user's personal store whose full subject
        /// string equals the argument exactly and case-sensitively, or null. OpenExistingOnly stops
        /// a missing store from being created.
        /// </summary>
        private static X509Certificate2 GetCertificate(string subject)
        {
            using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (cert.Subject.Equals(subject))
                {
                    return cert;
                }
            }
            return null;
        }
        /// <summary>
        /// Matches against GetCertHashString, the thumbprint as uppercase hex with no separators.
        /// This is why Main upper-cases the input and strips its spaces first.
        /// </summary>
        private static X509Certificate2 GetCertificateByHash(string hash)
        {
            using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (cert.GetCertHashString().Equals(hash))
                {
                    return cert;
                }
            }
            return null;
        }
        static void Main(string[] args)
        {
            string output = null;
            // Set before validation so that every later error path can copy its message to the
            // output file. It stays false when fewer than four arguments arrive, so that error is
            // only printed.
            bool hasOutput = args.Length >= 4 && string.IsNullOrEmpty(output = args[3]) == false;
            bool bok = true;
            string err=null;
            try
            {
                // The checks below still run after this one fails. Each failing check overwrites
                // the output file, so the last message wins there.
                if (args.Length < 4)
                {
                    err = ("##ERROR: expecting 4 parameters");
                    Console.Out.WriteLine(err);
                    if (hasOutput)
                    {
                        File.WriteAllText(output, err);
                    }
                    bok = false;
                }
                // Missing or empty fifth and sixth arguments default to FILE and SHA256. Both
                // values are compared case-sensitively, so "file" is rejected as unknown.
                string source = args.Length < 5 || string.IsNullOrEmpty(args[4]) == true ? "FILE" : args[4];
                string da = args.Length < 6 || string.IsNullOrEmpty(args[5]) == true ? "SHA256" : args[5];
                if (source.Equals("FILE") == false && source.Equals("HASH") == false && source.Equals("NAME")==false)
                {
                    err = ("##ERROR: unknown certificate source %TYPE%".Replace("%TYPE%", source));
                    Console.Out.WriteLine(err);
                    if (hasOutput)
                    {
                        File.WriteAllText(output, err);
                    }
                    bok = false;
                }
                if (da.Equals("SHA1") == false && da.Equals("SHA256") == false && da.Equals("SHA384") == false && da.Equals("SHA512") == false)
                {
                    err = ("##ERROR: unknown digest algorithm %DA%".Replace("%DA%", da));
                    Console.Out.WriteLine(err);
                    if (hasOutput)
                    {
                        File.WriteAllText(output, err);
                    }
                    bok = false;
                }
                X509Certificate2 cert = null;
                if (bok)
                {
                    if (source.Equals("FILE"))
                    {
                        cert = new X509Certificate2(args[1], args[2]);
                    }
                    if (source.Equals("HASH") || source.Equals("NAME"))
                    {
                        if (source.Equals("HASH"))
                        {
                            // For example, "ab 12 cd" becomes "AB12CD" before the thumbprint
                            // comparison.
                            cert = GetCertificateByHash(args[1].ToUpper().Replace(" ", ""));
                        }
                        else
                        {
                            cert = GetCertificate(args[1]);
                        }
                        if (cert == null)
                        {
                            err = ("##ERROR: Cannot find certificate %HASH%.".Replace("%HASH%", args[1]));
                            Console.Out.WriteLine(err);
                            if (hasOutput)
                            {
                                File.WriteAllText(output, err);
                            }
                            bok = false;
                        }
                    }
                }
                if (bok)
                {
                    // The content is read only after every check has passed.
                    byte[] content = File.ReadAllBytes(args[0]);

                    // Build contents blob, encode and sign it
                    var msg = new SignedCms(new ContentInfo(content), true);
                    CmsSigner cs = new CmsSigner(cert);
                    // The digest is passed by its friendly name, which Oid resolves to the
                    // algorithm identifier.
                    cs.DigestAlgorithm = new Oid(da);
                    // Only the signer's own certificate is embedded, not its issuing chain.
                    cs.IncludeOption = X509IncludeOption.EndCertOnly;
                    msg.ComputeSignature(cs);

                    File.WriteAllBytes(output, msg.Encode());

                }
            }
            catch (Exception ex)
            {
                // This HRESULT is the one the code reports as an invalid password. Any other
                // exception is reported with its own message.
                err = (Marshal.GetHRForException(ex) == -2147024810)?("##ERROR: Pasword is invalid"):("##ERROR:" + ex.Message);
                Console.Out.WriteLine(err);
                if (hasOutput)
                {
                    File.WriteAllText(output, err);
                }
            }
        }
    }
}
