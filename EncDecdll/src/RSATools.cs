/*
 * Loads an RSA key from an XML file once, when the object is built, and uses it to encrypt and
 * decrypt byte arrays, or strings carried as Base64, with PKCS#1 v1.5 padding. CreateRSAKey is
 * separate from the loaded key: it makes a new key pair and writes it as XML files in the working
 * directory. The key files it writes can later be passed to the constructor.
 */
using System;
using System.Windows;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace EncDecdll
{
    public class RSATools
    {
        string KeyFile;
        RSACryptoServiceProvider rsa;
        /// <summary>
        /// KeyPath must name an XML key file; the constructor reads it at once, so a missing or
        /// malformed file throws here rather than on first use.
        /// </summary>
        public RSATools(string KeyPath)
        {
            this.KeyFile = KeyPath;
            this.rsa = this.getRSA();
        }

        public void CreateRSAKey(int size)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(size);
            // The new pair is not kept in a key container, so the XML files written below are its
            // only copy.
            rsa.PersistKeyInCsp = false;
            string pubandpraivte = rsa.ToXmlString(true);
            string pub = rsa.ToXmlString(false);

            string path = Directory.GetCurrentDirectory();
            string filename = path + "\\Public.xml";
            // Existing files are never overwritten, so a repeat call leaves the old keys in place
            // and discards the new pair.
            if (!System.IO.File.Exists(filename))
            {
                System.IO.File.WriteAllText(filename, pub, Encoding.UTF8);
            }
            filename = path + "\\PublicPrivate.xml";
            if (!System.IO.File.Exists(filename))
            {
                System.IO.File.WriteAllText(filename, pubandpraivte, Encoding.UTF8);
            }


        }

        private RSACryptoServiceProvider getRSA()
        {
            string xmlString = System.IO.File.ReadAllText(KeyFile, Encoding.UTF8);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xmlString);
            return rsa;
        }
        public String RSAEncriptString(String str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            var RsaEncoded = RSAEncriptBytes(bytes);
            return Convert.ToBase64String(RsaEncoded);
        }

        public byte[] RSAEncriptBytes(byte[] plainbytes)
        {
            // Passing false selects PKCS#1 v1.5 padding; the output is as long as the modulus,
            // e.g. 256 bytes for a 2048-bit key, which SimpleAES relies on.
            var RsaEncoded = rsa.Encrypt(plainbytes, false);
            return RsaEncoded;
        }
        public String RSADecryptString(String str)
        {
            byte[] str_bytes = Convert.FromBase64String(str);
            byte[] AES_txt = RSADecryptBytes(str_bytes);
            return Encoding.UTF8.GetString(AES_txt);
        }
        public byte[] RSADecryptBytes(byte[] bytes)
        {
            // Decryption needs the private half; with a public-only key this shows a message box
            // and returns null instead of throwing.
            if (rsa.PublicOnly == true)
            {
                System.Windows.Forms.MessageBox.Show("מפתח לא מתאים");
                return null;
            }
            var RSAdecrypted = rsa.Decrypt(bytes, false);
            return RSAdecrypted;
        }



    }



}
