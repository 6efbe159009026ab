/*
 * Command-line example that signs a file or a whole folder tree, then reloads every .sgn it wrote
 * and prints whether it verifies and the signer's subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Signitdll;

namespace SignitExample
{
    // SignitExample FILE|FOLDER [PFX PASSWORD]: with no .pfx the certificate comes from the user's store
    class Program
    {
        static void Main(string[] args)
        {
            X509Certificate2 cert = null;
            // A .pfx and its password are used only when both are given; otherwise cert stays null
            // and the library asks for a store certificate.
            if (args.Length > 2)
                cert = new X509Certificate2(args[1], args[2]);
            string source = Path.GetFullPath(args[0]);

            List<string> written = new List<string>();
            if (Directory.Exists(source))
            {
                // A folder "/d/in" is signed recursively into "/d/in_signed".
                string outFolder = source + "_signed";
                signTools.signfolder(source, outFolder, true, cert);
                written.AddRange(Directory.GetFiles(outFolder, "*.sgn", SearchOption.AllDirectories));
            }
            else
            {
                XmlDocument envelope = signTools.signfile(source, cert);
                if (envelope != null)
                {
                    File.WriteAllText(source + ".sgn", envelope.OuterXml);
                    written.Add(source + ".sgn");
                }
            }
            // Nothing is written when no certificate was chosen, because the library then returns
            // null or stops early.
            if (written.Count == 0)
                Console.WriteLine("No certificate, nothing signed");

            foreach (string sgn in written)
            {
                signTools.Envelope loaded = signTools.load(sgn);
                Console.WriteLine(sgn + ": isValid " + loaded.isValid() + ", " + loaded.certificate.Subject);
            }
        }
    }
}
