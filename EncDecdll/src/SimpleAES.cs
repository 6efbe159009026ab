/*
 * Encrypts files with AES (Rijndael) and stores the AES key and IV, each RSA-encrypted into a
 * 256-byte block, as a 512-byte header at the start of the encrypted file. For encryption, the
 * parameterless constructor generates a key and IV, EncryptFile writes the ciphertext, and
 * getKeyBytes with AppendKeyToEncrypted prepends the header. For decryption, Decrypt strips the
 * header in place, recovers the key and IV with the RSA key in PublicPrivate.xml, rebuilds the
 * transforms and writes the plaintext. The rm instance and both transforms are shared state that a
 * constructor must set up before any other call.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows;
namespace EncDecdll
{
    public class SimpleAES
    {
        /// <summary>
        /// Raw AES key and IV, set by the constructors or readKey; both transforms are built from
        /// them.
        /// </summary>
        private byte[] Key { get; set; }
        private byte[] Vector { get; set; }
        private ICryptoTransform EncryptorTransform;
        private ICryptoTransform DecryptorTransform;
        private System.Text.UTF8Encoding UTFEncoder;
        /// <summary>
        /// Stays null under SimpleAES(false), so every method that touches rm needs one of the
        /// other constructors.
        /// </summary>
        RijndaelManaged rm = null;
        /// <summary>
        /// Writes the encrypted key and IV as two 256-byte blocks, the same layout getKeyBytes
        /// returns; each write assumes its ciphertext is exactly 256 bytes, i.e. a 2048-bit RSA
        /// key.
        /// </summary>
        private void saveKey(String keyFile, String privateKeyFile)
        {
            RSATools rsatool = new RSATools(privateKeyFile);
            byte[] encrejustKey = rsatool.RSAEncriptBytes(Key);
            byte[] encrejustvector = rsatool.RSAEncriptBytes(Vector);
            using (BinaryWriter bWriter = new BinaryWriter(File.Create(keyFile))) // Create the file.
            {
                bWriter.Write(encrejustKey, 0, 256);
                bWriter.Write(encrejustvector, 0, 256);
            }
        }

        private void AppendKey(string inputFile, string outputFile)
        {

          

        }

        /// <summary>
        /// Reads back the layout saveKey writes; with a public-only RSA key, RSADecryptBytes
        /// returns null and Key and Vector end up null.
        /// </summary>
        private void readKey(String keyFile, String publicPrivateKeyFile)
        {
            RSATools rsatool = new RSATools(publicPrivateKeyFile);

            using (BinaryReader bReader = new BinaryReader(File.OpenRead(keyFile)))
            {
                this.Key = rsatool.RSADecryptBytes(bReader.ReadBytes(256));
                this.Vector = rsatool.RSADecryptBytes(bReader.ReadBytes(256));
            }


        }
        /// <summary>
        /// bKeyVector must hold at least 512 bytes or Array.Copy throws; each half is decrypted on
        /// its own.
        /// </summary>
        private void readKey(byte[] bKeyVector, String publicPrivateKeyFile)
        {
            byte[] bAesKey = new byte[256];
            byte[] bAesVector = new byte[256];
            RSATools rsatool = new RSATools(publicPrivateKeyFile);
            Array.Copy(bKeyVector, bAesKey, 256); //the first 256 length is the key
            Array.Copy(bKeyVector, 256, bAesVector, 0, 256); // the second bytes is vector

                this.Key = rsatool.RSADecryptBytes(bAesKey);
                this.Vector = rsatool.RSADecryptBytes(bAesVector);


        }

        private byte[] GenerateEncryptionKey()
        {
            //Generate a Key.
            rm.GenerateKey();
            // GenerateKey follows rm.KeySize, so after the constructor sets 256 bits this returns
            // a 32-byte key.
            return rm.Key;
        }

        private byte[] GenerateEncryptionVector()
        {
            //Generate a Vector
            rm.GenerateIV();
            // The IV length follows the block size: 16 bytes for Rijndael's default 128-bit block.
            return rm.IV;
        }
       


        /// <summary>
        /// Expects the header to be stripped already. The buffer is sized to the ciphertext length,
        /// which is never shorter than the plaintext once padding is removed, and only rdlen bytes
        /// are written.
        /// </summary>
        private void DecryptFile(string inputFile, string outputFile)
        {

            //Create the file streams to handle the input and output files.
            using (FileStream fin = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
            {
                CryptoStream cryptStream = new CryptoStream(fin, DecryptorTransform, CryptoStreamMode.Read);
                byte[] bin = new byte[(int)fin.Length];
                int rdlen = cryptStream.Read(bin, 0, (int)fin.Length);
                FileStream fout = new FileStream(outputFile, FileMode.Create, FileAccess.Write);
                fout.Write(bin, 0, rdlen);
                fout.Flush();

                rm.Clear();
                cryptStream.Close();
                fin.Close();
                fout.Close();

            }



        }

        private byte[] GetStripKeyFromEncryptedFile(string pathEncrypted)
        {
            // GetTempFileName creates an empty file, which is why FileMode.Open below succeeds.
            string tempfile = System.IO.Path.GetTempFileName();
            byte[] bBuffer = new byte[4096];
            byte[] fileBuffer = new byte[512]; //512 for the key + vector

            using (System.IO.FileStream fsin = new System.IO.FileStream(pathEncrypted, FileMode.Open, FileAccess.Read))
            {

                using (System.IO.FileStream fsout = new System.IO.FileStream(tempfile, FileMode.Open, FileAccess.Write))
                {

                    int iRead = -1;
                    fsin.Read(fileBuffer, 0, 512); // remove the keyVector and then copy to the output file

                    // Example: a 10,512-byte file leaves 10,000 payload bytes; the loop writes
                    // 4096, 4096 and then 1808 bytes, and the counter reaches 0.
                    long LengthWithoutKeys = fsin.Length - 512;

                    while (LengthWithoutKeys > 0)
                    {
                        iRead = fsin.Read(bBuffer, 0, bBuffer.Length);
                        fsout.Write(bBuffer, 0, (int)Math.Min(iRead, LengthWithoutKeys));
                        LengthWithoutKeys -= iRead;
                    }

                }


            }
                    

            // From here the input file no longer has its header; Decrypt restores it if a later
            // step throws.
            File.Delete(pathEncrypted);
            File.Move(tempfile, pathEncrypted);

            return fileBuffer;
        }

        /// <summary>
        /// For Decryption: call the special construct
        /// </summary>
        /// <param name="publicPrivateKeyFile">the File with the key!</param>
        /// <param name="bKeyVector">512 Bytes with the encypted key for the file</param>
        private SimpleAES(byte[] bKeyVector, String publicPrivateKeyFile)
        {
            // The key and IV lengths come from the decrypted bytes passed to CreateEncryptor, not
            // from rm's size settings.
            rm = new RijndaelManaged();

            readKey(bKeyVector, publicPrivateKeyFile);

            EncryptorTransform = rm.CreateEncryptor(this.Key, this.Vector);
            DecryptorTransform = rm.CreateDecryptor(this.Key, this.Vector);
        }

        /// <summary>
        /// Call this function when encrpting: write the keyVector to the start of the encrypted file.
        /// For decrypt it will be striped
        /// </summary>
        /// <param name="pathEncrypted"></param>
        /// <param name="keyBytes"></param>
        public void AppendKeyToEncrypted(string pathEncrypted, byte[] keyBytes)
        {


            // keyBytes must hold at least 512 bytes; the result is the header followed by the
            // whole old file, 512 bytes longer.
            string tempfile = System.IO.Path.GetTempFileName();
            byte[] bBuffer = new byte[4096];


            using(System.IO.FileStream fsin = new System.IO.FileStream(pathEncrypted, FileMode.Open, FileAccess.Read))
            {
                using (System.IO.FileStream fsout = new System.IO.FileStream(tempfile, FileMode.Open, FileAccess.Write))
                {

                    int iRead = -1;
                    long totalLength = fsin.Length;

                    fsout.Write(keyBytes, 0, 512); // insert the keyVector first and then copy the old file

                    while (totalLength > 0)
                    {
                        iRead = fsin.Read(bBuffer, 0, bBuffer.Length);
                        fsout.Write(bBuffer, 0, (int)Math.Min(iRead, totalLength));
                        totalLength -= iRead;
                    }

                }
            }
           
            File.Delete(pathEncrypted);
            File.Move(tempfile, pathEncrypted);
        }

        public void EncryptFile(string inputFile, string outputFile)
        {
            bool bSameSrcDest = false;
                try
                {
                    // Paths are compared case-insensitively. When they match, the ciphertext goes
                    // to a temp file that later replaces the input, because opening the output
                    // with Create would empty the input before it is read.
                    if (inputFile.ToUpper() == outputFile.ToUpper())
                    {
                        bSameSrcDest = true;
                        outputFile = Path.GetTempFileName();
                    }

                    using (FileStream fin = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                    {
                        // The whole input is read into one buffer, so its size must fit in an int.
                        byte[] bin = new byte[(int)fin.Length];
                        fin.Read(bin, 0, (int)fin.Length);

                        using (FileStream fout = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                        {
                            CryptoStream cryptStream = new CryptoStream(fout, EncryptorTransform, CryptoStreamMode.Write);
                            cryptStream.Write(bin, 0, (int)fin.Length);
                            // FlushFinalBlock writes the last padded block; with the default PKCS7
                            // padding, a 100-byte input becomes 112 bytes.
                            cryptStream.FlushFinalBlock();

                            rm.Clear();
                            cryptStream.Close();
                            fin.Close();
                            fout.Close();
                        }
                    }

                    if (bSameSrcDest)
                    {
                        File.Delete(inputFile);
                        File.Move(outputFile, inputFile);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user, not rethrown, so callers cannot tell from a
                    // return value that encryption failed.
                    System.Windows.Forms.MessageBox.Show(ex.Message, "!הצפנה נכשלה", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                }
        }

        /// <summary>
        /// Builds the 512-byte header that AppendKeyToEncrypted prepends and readKey splits: the
        /// encrypted key in bytes 0-255 and the encrypted IV in bytes 256-511. Encrypting needs
        /// only the public half of the RSA key.
        /// </summary>
        public byte[] getKeyBytes(String privateKeyFile)
        {
            RSATools rsatool = new RSATools(privateKeyFile);
            byte[] encrejustKey = rsatool.RSAEncriptBytes(Key);
            byte[] encrejustvector = rsatool.RSAEncriptBytes(Vector);

            byte[] KeyVector = new byte[256 * 2];
            System.Buffer.BlockCopy(encrejustKey, 0, KeyVector, 0, 256);
            System.Buffer.BlockCopy(encrejustvector, 0, KeyVector, 256, 256);
            return KeyVector;
            
        }
        /// <summary>
        /// Normal Constructor - Encrypting.
        /// </summary>
        public SimpleAES()
        {
            rm = new RijndaelManaged();
            // KeySize must be set before GenerateEncryptionKey so the generated key is 256-bit.
            rm.KeySize = 256;
            this.Key = GenerateEncryptionKey();
            this.Vector = GenerateEncryptionVector();

            EncryptorTransform = rm.CreateEncryptor(this.Key, this.Vector);
            DecryptorTransform = rm.CreateDecryptor(this.Key, this.Vector);
        }

        /// <summary>
        /// Returns an empty string on success and the exception message on failure. inputFile is
        /// rewritten in place during the call.
        /// </summary>
        public string Decrypt(string inputFile, string outputFile)
        {
            byte[] keyVector = null;
            try
            {            
                // This is the file CreateRSAKey writes with both halves. It is always taken from
                // the working directory, whatever the caller passes.
                string privateKeyFile = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "PublicPrivate.xml";
               // 512 bytes the first 256 are the key and the second 256 are the vector
                keyVector = GetStripKeyFromEncryptedFile(inputFile);

                readKey(keyVector, privateKeyFile);

                EncryptorTransform = rm.CreateEncryptor(this.Key, this.Vector);
                DecryptorTransform = rm.CreateDecryptor(this.Key, this.Vector);

                DecryptFile(inputFile, outputFile);
                return "";
            }
            catch(Exception ex)
            {
                // keyVector is set only after GetStripKeyFromEncryptedFile returns, that is, once
                // the header has been removed from the file.
                if (keyVector != null)
                    AppendKeyToEncrypted(inputFile, keyVector); // put the key back, so the file can still be decrypted
                return ex.Message;
            }
        }

        /// <summary>
        /// Decrypting Constructor - Decrypting
        /// </summary>
        /// <param name="ToDecrypt"></param>
        public SimpleAES(bool ToDecrypt)
        {
            // With false, rm stays null.
            if (ToDecrypt)
            {
                rm = new RijndaelManaged();
            }
        }
    }
}
