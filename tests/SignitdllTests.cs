/*
 * Tests for signTools using certificates read from .pfx files next to the test assembly. Each test
 * instance gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Signitdll;
using Xunit;

namespace Tests
{
    public class SignitdllTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The signer certificate, with its private key, is used by every test that passes one
        /// explicitly.
        /// </summary>
        readonly X509Certificate2 cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx"), "test");

        public SignitdllTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        string[] FilesIn(string outFolder)
        {
            // Paths relative to outFolder, sorted so whole listings can be compared; the expected
            // names use '/' as the separator.
            return Directory.GetFiles(outFolder, "*", SearchOption.AllDirectories).Select(f => f.Substring(outFolder.Length + 1)).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void Signfile_ReturnsTheEnvelopeOfTheFile()
        {
            XmlDocument envelope = signTools.signfile(Write("a.txt", "content"), cert);

            XmlNode package = envelope.SelectSingleNode("/DocumentEnvelope/SignaturePackage");
            // The Signature is inserted ahead of Certificate, so it is the package's first child.
            Assert.Equal("Signature", package.FirstChild.LocalName);
            Assert.Equal(Convert.ToBase64String(cert.RawData), package.SelectSingleNode("Certificate/CertBase64").InnerText);
            Assert.Equal(Base64("content"), envelope.GetElementsByTagName("DocumentContent")[0].InnerText);
        }

        [Fact]
        public void Signfolder_WritesTheCertificateAndOneSgnForEachFile()
        {
            Write("src/a.txt", "a");
            Write("src/sub/b.txt", "b");
            // The four files with skipped extensions, including upper-case .CER, must appear in
            // neither output.
            Write("src/skip.sgn", "x");
            Write("src/skip.CER", "x");
            Write("src/skip.crt", "x");
            Write("src/skip.pfx", "x");
            string source = Path.Combine(folder, "src");

            // Non-recursive signing leaves out src/sub, while recursive signing mirrors it under
            // the output folder.
            signTools.signfolder(source, Path.Combine(folder, "top"), false, cert);
            signTools.signfolder(source, Path.Combine(folder, "all"), true, cert);

            Assert.Equal(new[] { "a.txt.sgn", "certificate.cer" }, FilesIn(Path.Combine(folder, "top")));
            Assert.Equal(new[] { "a.txt.sgn", "certificate.cer", "sub/b.txt.sgn" }, FilesIn(Path.Combine(folder, "all")));
            // certificate.cer holds exactly the certificate's DER bytes.
            Assert.Equal(cert.RawData, File.ReadAllBytes(Path.Combine(folder, "all", "certificate.cer")));
        }

        [Fact]
        public void Signfile_WithoutCertificate_TakesItFromTheUserStore()
        {
            // .ci/run puts signer.pfx into Mono's user store first, with the README's commands
            XmlDocument envelope = signTools.signfile(Write("a.txt", "content"));

            // No certificate is passed, so the one picked through selectCert must match
            // signer.pfx.
            Assert.Equal(Convert.ToBase64String(cert.RawData), envelope.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate/CertBase64").InnerText);
        }

        [Fact]
        public void Load_ChecksTheSignatureOfASgnFile()
        {
            Write("src/a.txt", "content");
            signTools.signfolder(Path.Combine(folder, "src"), Path.Combine(folder, "out"), false, cert);
            string sgn = Path.Combine(folder, "out", "a.txt.sgn");

            signTools.Envelope envelope = signTools.load(sgn);
            Assert.True(envelope.isValid());
            Assert.Equal(cert.Thumbprint, envelope.certificate.Thumbprint);

            // Replacing the content's base64 breaks the digest, so isValid turns false.
            File.WriteAllText(sgn, File.ReadAllText(sgn).Replace(Base64("content"), Base64("changed")));
            Assert.False(signTools.load(sgn).isValid());

            // signed with a certificate that no trusted root has issued
            X509Certificate2 stranger = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stranger.pfx"), "test");
            // This file's signature is intact, so the false result below comes from the
            // certificate check in isValid.
            signTools.signfolder(Path.Combine(folder, "src"), Path.Combine(folder, "stranger"), false, stranger);
            Assert.False(signTools.load(Path.Combine(folder, "stranger", "a.txt.sgn")).isValid());
        }

        [Fact]
        public void MissingFile_ThrowsIOException()
        {
            string missing = Path.Combine(folder, "missing.txt");
            // Both entry points check the path first and throw IOException.
            Assert.Throws<IOException>(() => signTools.signfile(missing, cert));
            Assert.Throws<IOException>(() => signTools.load(missing));
        }
    }
}
