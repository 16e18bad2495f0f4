using System.IO;
using System.Xml.Serialization;

namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// Writes objects to XML and reads them back.
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// Serializes an object to XML.
        /// </summary>
        /// <param name="value">The object.</param>
        /// <returns>The XML.</returns>
        public static string SerializeToXML(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Serializes an object to an XML file.
        /// </summary>
        /// <param name="value">The object.</param>
        /// <param name="fileName">The file name.</param>
        public static void SerializeXMLToFile(object value, string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
            }
        }

        /// <summary>
        /// Deserializes an object from an XML file.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="fileName">The file name.</param>
        /// <returns>The object.</returns>
        public static T DeserializeFromXML<T>(string fileName)
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
