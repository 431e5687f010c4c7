using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    public sealed class SerializationTests : IDisposable
    {
        /// <summary>
        /// Public type with public settable properties, as XmlSerializer needs.
        /// </summary>
        [DataContract]
        public class Settings
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int Count { get; set; }
        }

        /// <summary>
        /// Each test instance gets its own folder, so the tests can't see each other's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ser-" + Guid.NewGuid().ToString("N"));

        public SerializationTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void BinarySerializer_RoundTripsThroughFile_AndGivesDefaultForMissingFile()
        {
            string file = Path.Combine(_dir, "s.bin");
            BinarySerializer.Serialize(new Settings { Name = "esp", Count = 3 }, file);

            Settings back = BinarySerializer.Deserialize<Settings>(file);

            Assert.Equal("esp", back.Name);
            Assert.Equal(3, back.Count);
            // A missing file gives null instead of throwing.
            Assert.Null(BinarySerializer.Deserialize<Settings>(Path.Combine(_dir, "none.bin")));
        }

        [Fact]
        public void ManifestUtil_RoundTripsXmlFile_AndKeepsExistingFileUnlessOverwrite()
        {
            string file = Path.Combine(_dir, "s.xml");
            Assert.True(ManifestUtil.Serialize(new Settings { Name = "a", Count = 1 }, file, false));
            // With overwrite off, an existing file is kept and false comes back, so "a" is still
            // read below.
            Assert.False(ManifestUtil.Serialize(new Settings { Name = "b", Count = 2 }, file, false));
            Assert.Equal("a", ManifestUtil.Deserialize<Settings>(file).Name);

            Assert.True(ManifestUtil.Serialize(new Settings { Name = "b", Count = 2 }, file, true));
            Assert.Equal(2, ManifestUtil.Deserialize<Settings>(file).Count);
            Assert.Null(ManifestUtil.Deserialize<Settings>(Path.Combine(_dir, "none.xml")));
        }

        [Fact]
        public void ManifestUtil_RoundTripsXmlData_AndGivesNullForOtherRoot()
        {
            var ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from writing the
            // xsi and xsd declarations, which the next assert checks.
            ns.Add(string.Empty, string.Empty);
            string data = ManifestUtil.SerializeToXmlData(new Settings { Name = "x", Count = 9 }, ns);
            Assert.DoesNotContain("xmlns:xsi", data);

            Settings back = ManifestUtil.DeserializeForXmlData<Settings>(XDocument.Parse(data).Root, null);

            Assert.Equal("x", back.Name);
            Assert.Equal(9, back.Count);
            // A root whose name doesn't match the type gives null.
            Assert.Null(ManifestUtil.DeserializeForXmlData<Settings>(new XElement("Other"), null));
        }

        [Fact]
        public void XMLUtils_ReadsElementValueAndBoolAttribute()
        {
            XElement e = XElement.Parse("<part enabled=\"True\" hidden=\"yes\"><label>ESP</label></part>");

            Assert.Equal("ESP", XMLUtils.ParseElementNodeString(e, "label"));
            Assert.Null(XMLUtils.ParseElementNodeString(e, "size"));

            Assert.True(XMLUtils.ParseElementAttributeBool(e, "enabled", false, out bool enabled));
            Assert.True(enabled);
            Assert.True(XMLUtils.ParseElementAttributeBool(e, "missing", true, out bool missing));
            Assert.True(missing);
            // "yes" doesn't parse as a bool. The call gives false and sets the value to false, not
            // to the default true.
            Assert.False(XMLUtils.ParseElementAttributeBool(e, "hidden", true, out bool hidden));
            Assert.False(hidden);
        }
    }
}
