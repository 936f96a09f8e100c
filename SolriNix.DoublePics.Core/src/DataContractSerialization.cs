/*
 * Converts objects to and from XML with DataContractSerializer, either as a whole XElement or
 * through a caller's XmlWriter or XmlReader. A new serializer is built for each call, with T as
 * the root contract type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace SolriNix
{
    [SuppressMessage("ReSharper", "InconsistentNaming")] // XElement
    public static class DataContractSerialization
    {
        public static XElement Serialize<T>(T data)
        {
            XDocument doc = new XDocument();
            // The writer is disposed before doc.Root is read, because its output is committed to
            // the document when it closes.
            using (XmlWriter writer = doc.CreateWriter())
            {
                Serialize(writer, data);
            }
            return doc.Root;
        }

        public static void Serialize<T>(XmlWriter writer, T data)
        {
            var serializer = CreateSerializer<T>();
            serializer.WriteObject(writer, data);
        }

        public static T Deserialize<T>(XElement element) 
            where T : class
        {
            // A missing element yields null instead of an exception; this is why T must be a
            // reference type here.
            if (element == null)
            {
                return null;
            }

            using (var reader = element.CreateReader())
            {
                return Deserialize<T>(reader);
            }
        }

        public static T Deserialize<T>(XmlReader reader) 
        {
            var serializer = CreateSerializer<T>();
            // ReadObject returns object, and a root of another contract type fails at the cast or
            // in the reader.
            return (T)serializer.ReadObject(reader);
        }

        private static DataContractSerializer CreateSerializer<T>()
        {
            return new DataContractSerializer(typeof(T));
        }
    }
}
