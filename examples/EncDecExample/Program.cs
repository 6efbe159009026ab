using System;
using System.IO;
using System.Security.Cryptography;
using EncDecdll;

namespace EncDecExample
{
    // EncDecExample FILE...: run from the folder that holds (or gets) Public.xml and PublicPrivate.xml
    class Program
    {
        static void Main(string[] args)
        {
            if (!File.Exists("Public.xml"))
            {
                // an RSATools is made from a key file, so the first pair starts on a throwaway key
                string throwaway = Path.GetTempFileName();
                File.WriteAllText(throwaway, new RSACryptoServiceProvider().ToXmlString(false));
                new RSATools(throwaway).CreateRSAKey(2048);
                File.Delete(throwaway);
                Console.WriteLine("CreateRSAKey(2048): Public.xml, PublicPrivate.xml");
            }

            string encripted = new RSATools("Public.xml").RSAEncriptString("Hello, EncDecdll");
            Console.WriteLine("RSAEncriptString: " + encripted);
            Console.WriteLine("RSADecryptString: " + new RSATools("PublicPrivate.xml").RSADecryptString(encripted));

            foreach (string file in args)
            {
                SimpleAES aes = new SimpleAES();
                aes.EncryptFile(file, file + ".enc");
                aes.AppendKeyToEncrypted(file + ".enc", aes.getKeyBytes("Public.xml"));
                Console.WriteLine("EncryptFile: " + file + ".enc");
                string error = new SimpleAES(true).Decrypt(file + ".enc", file + ".dec");
                Console.WriteLine("Decrypt: " + (error == "" ? file + ".dec" : error));
            }
        }
    }
}
