/*
 * Tests for the RSA key-pair and AES file-encryption helpers. Each runs in a fresh temporary
 * folder because the helpers read and write their key files by bare name in the current directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using EncDecdll;
using Xunit;

namespace Tests
{
    // Each test works in a new folder of its own as the working folder: they stay in this one class
    public class EncDecdllTests : IDisposable
    {
        /// <summary>
        /// Remembered so Dispose can restore the working folder before deleting the temporary one.
        /// </summary>
        readonly string startFolder = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor and Dispose wrap every
        /// test; the working folder is process-wide, so these tests stay in one class, whose tests
        /// xUnit runs one at a time.
        /// </summary>
        public EncDecdllTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(startFolder);
            Directory.Delete(folder, true);
        }

        static void CreateRSAKey()
        {
            // Hands RSATools a file holding only the public key of a fresh pair; later steps use
            // the Public.xml and PublicPrivate.xml left in the working folder.
            File.WriteAllText("throwaway.xml", new RSACryptoServiceProvider().ToXmlString(false));
            new RSATools("throwaway.xml").CreateRSAKey(2048);
        }

        static void EncryptWithKey(string inputFile, string outputFile)
        {
            SimpleAES aes = new SimpleAES();
            aes.EncryptFile(inputFile, outputFile);
            // The bytes getKeyBytes returns for Public.xml are appended to the output; decryption
            // later has only PublicPrivate.xml at hand.
            aes.AppendKeyToEncrypted(outputFile, aes.getKeyBytes("Public.xml"));
        }

        [Fact]
        public void CreateRSAKey_WritesThePairAndKeepsExistingFiles()
        {
            CreateRSAKey();
            string pub = File.ReadAllText("Public.xml");
            string pair = File.ReadAllText("PublicPrivate.xml");
            // Only the pair holds the private exponent D, and the second call must leave both
            // files unchanged.
            Assert.DoesNotContain("<D>", pub);
            Assert.Contains("<D>", pair);

            CreateRSAKey();
            Assert.Equal(pub, File.ReadAllText("Public.xml"));
            Assert.Equal(pair, File.ReadAllText("PublicPrivate.xml"));
        }

        [Fact]
        public void RSAEncriptString_WithPublicKey_DecryptsWithThePair()
        {
            CreateRSAKey();
            string encripted = new RSATools("Public.xml").RSAEncriptString("שלום, hello");
            Assert.NotEqual("שלום, hello", encripted);
            Assert.Equal("שלום, hello", new RSATools("PublicPrivate.xml").RSADecryptString(encripted));
        }

        [Fact]
        public void EncryptFile_WithKey_DecryptsWithThePairInTheWorkingFolder()
        {
            CreateRSAKey();
            byte[] plain = new byte[10000];
            new Random(1).NextBytes(plain);
            File.WriteAllBytes("data.bin", plain);
            EncryptWithKey("data.bin", "data.enc");
            Assert.NotEqual(plain, File.ReadAllBytes("data.enc"));

            // Decrypt reports success with an empty string and failure with an error message.
            Assert.Equal("", new SimpleAES(true).Decrypt("data.enc", "data.dec"));
            Assert.Equal(plain, File.ReadAllBytes("data.dec"));
        }

        [Fact]
        public void EncryptFile_OntoItself_Decrypts()
        {
            CreateRSAKey();
            File.WriteAllText("data.txt", "same path");
            // Input and output may be the same path.
            EncryptWithKey("data.txt", "data.txt");
            Assert.NotEqual("same path", File.ReadAllText("data.txt"));

            Assert.Equal("", new SimpleAES(true).Decrypt("data.txt", "data.dec"));
            Assert.Equal("same path", File.ReadAllText("data.dec"));
        }

        [Fact]
        public void Decrypt_WithAnotherPair_ReturnsTheErrorAndKeepsTheKeyInTheFile()
        {
            CreateRSAKey();
            File.WriteAllText("data.txt", "secret");
            EncryptWithKey("data.txt", "data.enc");
            // With the first pair moved aside, the next CreateRSAKey writes a different pair,
            // which must fail to decrypt and write no output.
            File.Move("PublicPrivate.xml", "pair.xml");
            File.Delete("Public.xml");
            CreateRSAKey();

            Assert.NotEqual("", new SimpleAES(true).Decrypt("data.enc", "data.dec"));
            Assert.False(File.Exists("data.dec"));

            File.Delete("PublicPrivate.xml");
            // Restoring the first pair shows that the failed attempt left the appended key in
            // data.enc intact.
            File.Move("pair.xml", "PublicPrivate.xml");
            Assert.Equal("", new SimpleAES(true).Decrypt("data.enc", "data.dec"));
            Assert.Equal("secret", File.ReadAllText("data.dec"));
        }
    }
}
