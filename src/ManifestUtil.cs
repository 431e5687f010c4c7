/*
 * Static helpers that convert objects to and from XML with XmlSerializer, either through files or
 * through in-memory strings and XElement trees. Errors while reading or writing are caught and
 * logged. Instead of throwing, the methods then return a neutral value (false, null or an empty
 * string), so callers must check the result.
 */
using System;
using System.Text;
using DorviNor;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;
namespace utilities
{
    public class ManifestUtil
    {
        ///<summary>
        /// Serializer method to convert a given object (deriving from T) to xml
        ///</summary>
        public static bool Serialize<T>(T obj, string file, bool overwrite) where T : class
        {
			bool success = false;
            // Built outside the try, so a type XmlSerializer cannot handle throws to the caller
            // rather than returning false; the other methods share this.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            try
            {
                // An existing file with overwrite false is left untouched and reported as false.
                if (File.Exists(file) && !overwrite)
                    return false;

                // File.Create truncates any existing file. success turns true only once Serialize
                // returns, so any exception yields false.
                using (FileStream fs = File.Create(file))
                {
                    using (TextWriter writer = new StreamWriter(fs, Encoding.UTF8))
                    {
						serializer.Serialize(writer, obj);
						success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to Serialize object to xml : {0}", ex.ToString()));
            }

            return success;
        }

        ///<summary>
        /// Deserilizer method to construct list of T from a given xml file
        ///</summary>
        public static T Deserialize<T>(string xmlfile) where T : class
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
			object objData = null;

            try
            {
                // A missing file yields null, the same as a parse failure, so callers cannot tell
                // the two apart.
                if (!File.Exists(xmlfile))
                    return default(T);

				using (TextReader reader = new StreamReader(xmlfile))
				{
					System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
					// DTDs are rejected and no resolver is set, so reading fetches no external
					// entities.
					settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
					settings.XmlResolver = null;
					using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader, settings))
					{
						objData = serializer.Deserialize(xmlReader);
					}
				}
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to deserialize xml to object : {0}", ex.ToString()));
            }

			return (T)objData;
        }

        /// <summary>
        /// Returns the XML text, or an empty string if serialization fails; ns sets the namespace
        /// prefixes written.
        /// </summary>
        public static string SerializeToXmlData<T>(T obj, XmlSerializerNamespaces ns) where T : class
        {
            string data = string.Empty;
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            try
            {
                using (StringWriter writer = new StringWriter())
                {
                    using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(writer))
                    {
                        serializer.Serialize(xw, obj, ns);
                        data = writer.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to Serialize object to xml data : {0}", ex.ToString()));
            }
            return data;
        }

        public static T DeserializeForXmlData<T>(System.Xml.Linq.XElement xelement, string defaultNamespace) where T : class
        {
            // defaultNamespace must match the namespace of xelement's root, or deserialization
            // fails and null is returned.
            XmlSerializer serializer = new XmlSerializer(typeof(T), defaultNamespace);
            object objData = null;
            try
            {
                using (System.Xml.XmlReader reader = xelement.CreateReader())
                {
                    objData = serializer.Deserialize(reader);
                };
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to deserialize xml from xml data to object: {0}", ex.ToString()));
            }

            return (T)objData;
        }
    }
}
