/*
 * A fixture runs openssl and osslsigncode on copies of the built assembly to produce real signed
 * binaries in a temporary folder, and the tests check WinTrust.LoadCertificates,
 * WinTrust.VerifyEmbeddedSignature and WinCrypt.GetTimestamp against them. Through IClassFixture,
 * xUnit creates one SignedFiles for the whole test class, hands it to each test's constructor and
 * disposes it after the last test, which deletes the folder. Each output file covers one case:
 * time-stamped, nested, unstamped, freshly stamped, revoked, tampered and unsigned, plus a name
 * that is never created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common.Utilities.FileValidation;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// Copies of the built Common.dll, signed here with openssl and osslsigncode (its built-in
    /// time-stamping authority), so no signed binary is kept in the repository.
    /// </summary>
    public sealed class SignedFiles : IDisposable
    {
        /// <summary>
        /// Unix seconds passed to the test time-stamping authority through -TSA-time. The nested
        /// signature gets a different value so that the two signing times can be told apart.
        /// </summary>
        public const long StampTime = 1700000000;
        public const long NestedStampTime = 1600000000;
        /// <summary>
        /// Each tool run and each lookup through the indexer resolves against this single folder.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("wintrust").FullName;

        public SignedFiles()
        {
            File.Copy(typeof(WinTrust).Assembly.Location, Path.Combine(Folder, "unsigned.dll"));
            // The order of steps matters: both key pairs must exist before any Sign call. -nodes
            // leaves the keys unencrypted, so the tools never prompt for a passphrase, and the TSA
            // certificate carries the critical time-stamping usage that a time-stamp signer needs.
            Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", "signer.key", "-out", "signer.crt",
                "-subj", "/CN=Test Signer");
            Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", "tsa.key", "-out", "tsa.crt",
                "-subj", "/CN=Test TSA", "-addext", "extendedKeyUsage=critical,timeStamping");
            Sign("stamped.dll", "unsigned.dll", StampTime);
            // -nest adds a second, SHA-1 signature to the already signed and stamped file, so
            // nested.dll has to be built after stamped.dll.
            Sign("nested.dll", "stamped.dll", NestedStampTime, "-nest", "-h", "sha1");
            // A null stamp time makes Sign add no TSA options, which yields a signature without a
            // time-stamp.
            Sign("unstamped.dll", "unsigned.dll", null);
            // Stamped with the current whole second at fixture construction;
            // FileTimestampedJustNowKeepsItsSigningTime compares this against its own clock.
            Sign("now.dll", "unsigned.dll", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // A certificate that the signer issued and then revoked, signed with the signer's CRL in the
            // PKCS#7 that the later -certs and -key name in place of the signer's.
            Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", "revoked.key", "-out", "revoked.crt",
                "-subj", "/CN=Revoked Signer", "-CA", "signer.crt", "-CAkey", "signer.key");
            var crl = new CertificateRevocationListBuilder();
            crl.AddEntry(X509CertificateLoader.LoadCertificateFromFile(this["revoked.crt"]));
            var issuer = X509Certificate2.CreateFromPemFile(this["signer.crt"], this["signer.key"]);
            // The signer's key signs the CRL, which has number 1, runs for two days and lists the
            // revoked certificate.
            File.WriteAllBytes(this["revoked.crl"], crl.Build(issuer, 1, DateTimeOffset.UtcNow.AddDays(2), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Run("openssl", "crl2pkcs7", "-inform", "DER", "-in", "revoked.crl", "-certfile", "revoked.crt", "-certfile", "signer.crt", "-outform", "DER", "-out", "revoked.p7b");
            Sign("revoked.dll", "unsigned.dll", StampTime, "-certs", "revoked.p7b", "-key", "revoked.key");
            var tampered = File.ReadAllBytes(Path.Combine(Folder, "stamped.dll"));
            // Inverting every bit of the byte at offset 1000 produces a file that differs from
            // stamped.dll in that byte alone.
            tampered[1000] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(Folder, "tampered.dll"), tampered);
        }

        /// <summary>
        /// Maps a bare file name to its path inside the folder, including names that are never
        /// created, such as missing.dll.
        /// </summary>
        public string this[string name] => Path.Combine(Folder, name);

        private void Sign(string output, string input, long? stampTime, params string[] options)
        {
            // When a stamp time is given, the TSA certificate, key and fixed time are appended
            // after any caller options; when it is not, nothing is added.
            var stamp = stampTime == null ? new string[0] : new[] { "-TSA-certs", "tsa.crt", "-TSA-key", "tsa.key", "-TSA-time", stampTime.ToString() };
            Run("osslsigncode", new[] { "sign", "-certs", "signer.crt", "-key", "signer.key", "-in", input, "-out", output }.Concat(options).Concat(stamp).ToArray());
        }

        private void Run(string program, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(program) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            arguments.ToList().ForEach(startInfo.ArgumentList.Add);
            using (var process = Process.Start(startInfo))
            {
                // Standard output is drained asynchronously while standard error is read to the
                // end, so neither redirected pipe can fill up and block the tool.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the fixture constructor, with both streams in the message,
                // and that in turn fails every test in the class.
                Assert.True(process.ExitCode == 0, $"{program} failed: {output.Result}{error}");
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class FileValidationTests : IClassFixture<SignedFiles>
    {
        private readonly SignedFiles files;

        public FileValidationTests(SignedFiles files)
        {
            this.files = files;
        }

        /// <summary>
        /// Converts Unix seconds to a UTC DateTime, on the same scale as the stamp times given to
        /// osslsigncode.
        /// </summary>
        private static DateTime Utc(long unixTime) => DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;

        [Fact]
        public void TimestampedFileGivesItsSignerAndSigningTimeAndVerifies()
        {
            var certificate = Assert.Single(WinTrust.LoadCertificates(files["stamped.dll"]));

            Assert.Equal("CN=Test Signer", certificate.Key.Subject);
            Assert.Equal(Utc(SignedFiles.StampTime), certificate.Value);
            Assert.Equal(Utc(SignedFiles.StampTime), WinCrypt.GetTimestamp(files["stamped.dll"]));
            Assert.True(WinTrust.VerifyEmbeddedSignature(files["stamped.dll"]));
        }

        [Fact]
        public void NestedSignatureFollowsThePrimaryWithItsOwnSigningTime()
        {
            var certificates = WinTrust.LoadCertificates(files["nested.dll"]);

            // The primary signature comes first with StampTime and the nested one follows with
            // NestedStampTime, while GetTimestamp reports only the primary's time.
            Assert.Equal(new[] { Utc(SignedFiles.StampTime), Utc(SignedFiles.NestedStampTime) }, certificates.Select(c => c.Value));
            Assert.Equal(Utc(SignedFiles.StampTime), WinCrypt.GetTimestamp(files["nested.dll"]));
            Assert.True(WinTrust.VerifyEmbeddedSignature(files["nested.dll"]));
        }

        [Fact]
        public void SignatureWithoutTimestampGivesMinValueAndDoesNotVerify()
        {
            var certificate = Assert.Single(WinTrust.LoadCertificates(files["unstamped.dll"]));

            Assert.Equal("CN=Test Signer", certificate.Key.Subject);
            Assert.Equal(DateTime.MinValue, certificate.Value);
            Assert.Equal(DateTime.MinValue, WinCrypt.GetTimestamp(files["unstamped.dll"]));
            Assert.False(WinTrust.VerifyEmbeddedSignature(files["unstamped.dll"]));
        }

        [Fact]
        public void FileTimestampedJustNowKeepsItsSigningTime()
        {
            var now = DateTime.UtcNow;

            // The stamp was taken in whole seconds while the fixture was built, before this test
            // reads the clock, so it is at most now; the test passes only if that build happened
            // within the preceding minute.
            Assert.InRange(WinCrypt.GetTimestamp(files["now.dll"]), now.AddMinutes(-1), now);
            Assert.True(WinTrust.VerifyEmbeddedSignature(files["now.dll"]));
        }

        [Theory]
        [InlineData("tampered.dll")]
        [InlineData("revoked.dll")]
        [InlineData("unsigned.dll")]
        [InlineData("missing.dll")]
        public void TamperedRevokedUnsignedOrMissingFileGivesNoCertificate(string name)
        {
            // missing.dll never exists, and every name in this theory must give no certificates, a
            // failed verification and DateTime.MinValue.
            Assert.Empty(WinTrust.LoadCertificates(files[name]));
            Assert.False(WinTrust.VerifyEmbeddedSignature(files[name]));
            Assert.Equal(DateTime.MinValue, WinCrypt.GetTimestamp(files[name]));
        }
    }
}
