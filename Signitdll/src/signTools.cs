/*
 * Wraps a file in a signed XML envelope and reads such envelopes back for checking. signfile
 * base64-encodes the file into an XML-DSig Object and signs it with the certificate's RSA private
 * key. It then places the Signature before the certificate in DocumentEnvelope/SignaturePackage.
 * signfolder runs signfile over a folder with one certificate and writes each result as a .sgn
 * file. load only parses a file; the signature and certificate are checked when Envelope.isValid
 * is called.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Signitdll
{
    //Main Class to get & check XML Signatures
    public static class signTools
    {
        /// <summary>
        /// Returns the envelope document, or null when no certificate is passed and the user picks
        /// none; a missing source file throws IOException before any certificate is asked for.
        /// </summary>
        public static XmlDocument signfile(string sourceFilePath , X509Certificate2 cert = null)
        {
           
            if (!System.IO.File.Exists(sourceFilePath))
                throw new IOException("The file " + sourceFilePath + " does not exist.");
            // The whole file is read into memory here and its base64 text becomes DocumentContent.
            string fileBase64 = Convert.ToBase64String(File.ReadAllBytes(sourceFilePath));

            if(cert==null)
                cert = selectCert();
            if (cert == null)
                return null;


            AsymmetricAlgorithm pk = cert.PrivateKey;



            // The skeleton carries the certificate as base64 of its DER bytes; the computed
            // Signature is later inserted ahead of Certificate.
            StringBuilder strBuilderItem1 = new StringBuilder();
            strBuilderItem1.AppendLine("<DocumentEnvelope>");
            strBuilderItem1.AppendLine("<SignaturePackage>");
            strBuilderItem1.AppendLine("<Certificate>");
            strBuilderItem1.AppendLine("<CertBase64>" + Convert.ToBase64String(cert.RawData) + "</CertBase64>");
            strBuilderItem1.AppendLine("</Certificate>");
            strBuilderItem1.AppendLine("</SignaturePackage>");
            strBuilderItem1.AppendLine("</DocumentEnvelope>");
            XmlDocument xmldoc = new XmlDocument();
            // With PreserveWhitespace off, the line breaks added by AppendLine are not kept as
            // nodes, so they never enter the document or the signed content.
            xmldoc.PreserveWhitespace = false;
            xmldoc.LoadXml(strBuilderItem1.ToString());

            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("<Object Id=\"SignedDoc\">");
            // For "C:\in\report.pdf" this gives DocumentOriginName "report" and DocumentExtension
            // "pdf"; a name with no extension gives an empty DocumentExtension, and escaping keeps
            // characters such as & valid in XML.
            strBuilder.AppendLine("<DocumentOriginName>" + System.Security.SecurityElement.Escape(Path.GetFileNameWithoutExtension(sourceFilePath)) + "</DocumentOriginName>");
            strBuilder.AppendLine("<DocumentExtension>" + System.Security.SecurityElement.Escape(Path.GetExtension(sourceFilePath).TrimStart('.')) + "</DocumentExtension>");
            strBuilder.AppendLine("<DocumentCreationDate>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "</DocumentCreationDate>");

            string xmlString = strBuilder.ToString() +
              "<DocumentContent>" + fileBase64 + "</DocumentContent>\n</Object>";

            XmlDocument xml = new XmlDocument();
            xml.PreserveWhitespace = false;
            xml.LoadXml(xmlString);
            fileBase64 = String.Empty;

            SignedXml signedXml = new SignedXml(xmldoc);
            signedXml.SigningKey = pk;
            Reference reference = new Reference();

            DataObject dataObject = new DataObject();
            // The children of the parsed Object element become the ds:Object content, and its Id
            // matches the "#SignedDoc" reference, so the digest covers that element.
            dataObject.Data = xml.FirstChild.ChildNodes;
            dataObject.Id = "SignedDoc";

            signedXml.AddObject(dataObject);

            reference.Uri = "#SignedDoc";

            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();


            // Only an RSA key gets past this cast; any other key type throws here.
            keyInfo.AddClause(new RSAKeyValue((RSA)pk));

            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            XmlNode packageNode = xmldoc.SelectSingleNode("/DocumentEnvelope/SignaturePackage");
            XmlNode certificateNode = xmldoc.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate");
            // The Signature, which holds the document content in its Object, becomes the first
            // child of SignaturePackage; Envelope.isValid later finds it by the tag name
            // Signature.
            packageNode.InsertBefore(xmldoc.ImportNode(xmlDigitalSignature, true), certificateNode);


            // Drops a leading declaration if one is there, so the output begins with
            // DocumentEnvelope.
            if (xmldoc.FirstChild is XmlDeclaration)
                xmldoc.RemoveChild(xmldoc.FirstChild);

            return xmldoc;
        }
        public static void signfolder(string sourceFolder, string outFolder, bool recursive = false, X509Certificate2 cert = null)
        {
            // Extensions are compared after lowering, so skip.CER is left out as well as skip.cer.
            string skipExtensions = ".sgn,.cer,.crt,.pfx";

            if (!Directory.Exists(outFolder))
                Directory.CreateDirectory(outFolder);

            if (cert == null)
                cert = selectCert();
            if (cert == null)
                return;

            // The certificate is written once per run as DER bytes beside the signed files.
            File.WriteAllBytes(outFolder + @"\certificate.cer", cert.Export(X509ContentType.Cert));
            AsymmetricAlgorithm pk = cert.PrivateKey;

            List<string> listPath = null;

            if (!recursive)
                listPath = new List<string>(Directory.GetFiles(sourceFolder, "*", SearchOption.TopDirectoryOnly));
            else
                listPath = new List<string>(Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories));


            // Entries are removed from listPath while walking this copy, since a list cannot
            // change while it is being enumerated.
            List<string> origin = new List<string>(listPath);
            List<string> skipExts = new List<string>(skipExtensions.Split(new char[] { ',' }));
            foreach (var item in origin)
            {
                if (skipExts.Contains(Path.GetExtension(item).ToLower()))
                    listPath.Remove(item);
            }


            foreach (string filePath in listPath)
            {
                XmlDocument file = signfile(filePath, cert);
                if (file == null)
                    continue;
                // Keeps the path below sourceFolder: with sourceFolder "/t/src/" and filePath
                // "/t/src/sub/b.txt", the trimmed "/t/src" has 6 characters, so Substring(7) gives
                // "sub/b.txt" and the output is outFolder/sub/b.txt.sgn; this relies on GetFiles
                // returning paths that start with sourceFolder.
                string fileOutPath = outFolder + Path.DirectorySeparatorChar + filePath.Substring(sourceFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1) + ".sgn";
                if (!Directory.Exists(Path.GetDirectoryName(fileOutPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fileOutPath));

                // UTF-8 without a byte order mark; Close flushes the text to disk.
                XmlTextWriter xmlWriter = new XmlTextWriter(fileOutPath, new UTF8Encoding(false));
                file.WriteTo(xmlWriter);
                xmlWriter.Close();

            }


        }
        /// <summary>
        /// Offers only those certificates in the current user's personal store that are valid now,
        /// pass chain validation and allow digital signatures; returns null when the dialog closes
        /// with no choice.
        /// </summary>
        static X509Certificate2 selectCert()
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection timeValid = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            X509Certificate2Collection signing = timeValid.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true);
            X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(signing, "בחר תעודה", "בחר תעודה לחתימת הקובץ", X509SelectionFlag.SingleSelection);
            store.Close();

            if (selected.Count == 0)
                return null;

            return selected[0];
        }



        /// <summary>
        /// Holds a loaded .sgn document; nothing is verified until isValid or certificate is used.
        /// </summary>
        public class Envelope
        {

            public XmlDocument source;
            public string filePath;

            public bool isValid()
            {
                SignedXml signedXml = new SignedXml(this.source);
                XmlNodeList nodeList = this.source.GetElementsByTagName("Signature");
                signedXml.LoadXml((XmlElement)nodeList[0]);
                // With verifySignatureOnly false, CheckSignature also validates the certificate,
                // so an untouched file signed by a certificate without a trusted chain returns
                // false.
                return (signedXml.CheckSignature(this.certificate, false));
            }
            public X509Certificate2 certificate
            {
                get
                {
                    XmlNode node = this.source.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate/CertBase64");
                    return new X509Certificate2(Convert.FromBase64String(node.InnerText));
                }

            }

        }
        /// <summary>
        /// Load xml Signature into envelope
        /// </summary>
        /// <param name="sourceFilePath">the path of xml source file</param>
        /// <returns>Envelope class</returns>
        public static Envelope load(string sourceFilePath)
        {
            Envelope envelope = new Envelope();
            if (!System.IO.File.Exists(sourceFilePath))
                throw new IOException("The file " + sourceFilePath + " does not exist.");
            XmlDocument SourceXmlDocument = new XmlDocument();
            SourceXmlDocument.Load(sourceFilePath);
            envelope.source = SourceXmlDocument;
            envelope.filePath = sourceFilePath;
            return envelope;
        }
    }

}
