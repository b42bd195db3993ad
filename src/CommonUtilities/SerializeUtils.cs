/*
 * Turns data vectors into and out of XML text through one shared XmlSerializer for DataVector.
 * Reading gives back a DataVector as IDataVector, and writing emits a bare DataVector element with
 * no XML declaration and no namespace attributes.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using DataContainers;
using DataVectorInterfaces;

namespace ZENVANIX.CommonUtilities
{
    /// <summary>
    /// Data vectors as the XML text kept in a measurement's "IDataVector" blob entry, for example
    /// <c>&lt;DataVector&gt;&lt;Title&gt;S1&lt;/Title&gt;&lt;Time&gt;2024-05-01T10:00:00Z&lt;/Time&gt;&lt;XAxis AxisUnitTextLong="Wavelength (nm)" Data="260 280" /&gt;&lt;YAxis AxisUnitTextLong="Absorbance (10 mm)" Data="0.5 0.25" /&gt;&lt;ResultLines&gt;&lt;Line&gt;...&lt;/Line&gt;&lt;/ResultLines&gt;&lt;/DataVector&gt;</c>.
    /// </summary>
    public static class SerializeUtils
    {
        /// <summary>
        /// Built once and reused, because building an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(DataVector));

        public static IDataVector DeserializeDVFromString(this string text)
        {
            // Null or empty text gives null rather than an XmlSerializer error.
            if (string.IsNullOrEmpty(text)) return null;
            using (var reader = new StringReader(text))
            {
                return (DataVector)_serializer.Deserialize(reader);
            }
        }

        public static string SerializeDVToString(this IDataVector vector)
        {
            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps the xsi and xsd declarations
            // off the root element.
            namespaces.Add("", "");
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    // Only a DataVector can be written this way; another IDataVector
                    // implementation makes the serializer throw.
                    _serializer.Serialize(writer, vector, namespaces);
                }
                // The XmlWriter is disposed before the text is read, so its buffered output has
                // reached the StringWriter.
                return text.ToString();
            }
        }
    }
}
