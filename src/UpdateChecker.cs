using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace utilities
{
    public static class UpdateChecker
    {
        /// <summary>
        /// Checks the enveloped XML signature of a signed manifest or settings file against the
        /// certificate it carries, whose chain must be trusted by this machine.
        /// </summary>
        public static bool verifyManifest(string filePath)
        {
            try
            {
                // Whitespace is part of the signed content, and dropping it would make valid files
                // fail verification.
                XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                doc.Load(filePath);
                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                // Zero means unsigned. More than one is refused rather than choosing one.
                if (signatures.Count != 1)
                {
                    LogWrapper.Logger.Error("verifyManifest: expected one signature, found " + signatures.Count + " in " + filePath);
                    return false;
                }
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[0]);
                // Only the first certificate carried in KeyInfo is used.
                X509Certificate2 cert = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                if (cert == null)
                {
                    LogWrapper.Logger.Error("verifyManifest: no signing certificate in " + filePath);
                    return false;
                }
                // false makes CheckSignature validate the certificate as well as the signature.
                return signedXml.CheckSignature(cert, false);
            }
            catch (Exception ex)
            {
                // Unreadable files, malformed XML and a malformed signature all end here as false.
                LogWrapper.Logger.Error("verifyManifest(" + filePath + ") exception: " + ex.Message);
                return false;
            }
        }
    }
}
