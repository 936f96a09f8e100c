/*
 * Reads boolean and integer attributes with a fallback value, and streams typed items out of an
 * XmlReader. The attribute helpers first make sure the attribute exists, adding it with the
 * default when it is missing, and then convert its text through LINQ to XML's nullable casts.
 * LazyEnumerateItems walks the reader node by node. It deserializes each element that the
 * DataContractSerializer recognises as T, and passes every other node to an optional callback.
 * Nothing is read until the returned sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace SolriNix.Common
{
    public static class XmlExtensions
    {
        public static Boolean BooleanWithDefault(this XAttribute attrib, Boolean defaultIfNull)
        {
            return ValueTypeWithDefault(attrib, (Boolean?)attrib, defaultIfNull);
        }

        public static Int32 NumberWithDefault(this XAttribute attrib, Int32 defaultIfNull)
        {
            return ValueTypeWithDefault(attrib, (Int32?)attrib, defaultIfNull);
        }

        /// <summary>
        /// After this call the element always carries the attribute: with no 'x' attribute and a
        /// default of true, the element gains x="true" and true is returned.
        /// </summary>
        public static Boolean BooleanAttribWithDefault(this XElement node, XName attribName, Boolean defaultIfNull)
        {
            return node.PrepareValueTypeAttribute(attribName, defaultIfNull).BooleanWithDefault(defaultIfNull);
        }

        public static Int32 NumberAttribWithDefault(this XElement node, XName attribName, Int32 defaultIfNull)
        {
            return node.PrepareValueTypeAttribute(attribName, defaultIfNull).NumberWithDefault(defaultIfNull);
        }

        /// <summary>
        /// A null value means the cast found no attribute; text that is present but cannot be
        /// parsed makes the nullable cast throw a FormatException before this method is reached.
        /// </summary>
        private static T ValueTypeWithDefault<T>(XAttribute attrib, T? value, T defaultIfNull)
            where T : struct
        {
            if (value == null)
            {
                if (attrib != null)
                {
                    attrib.SetValue(defaultIfNull);
                }

                return defaultIfNull;
            }

            return value.Value;
        }

        /// <summary>
        /// An existing attribute is returned unchanged whatever its text, so a bad value is only
        /// detected later, by the cast.
        /// </summary>
        private static XAttribute PrepareValueTypeAttribute<T>(this XElement node, XName attribName, T defaultIfNull)
        {
            var attrb = node.Attribute(attribName);

            if (attrb == null)
            {
                attrb = new XAttribute(attribName, defaultIfNull);
                node.Add(attrb);
            }

            return attrb;
        }

        public static IEnumerable<T> LazyEnumerateItems<T>(
            this XmlReader reader,
            Action<XmlReader> skippedNodeHandler = null,
            Action<XmlReader, Exception> problemHandler = null) where T : class
        {
            // One serializer is built per enumeration; IsStartObject compares the current
            // element's name and namespace with T's data contract root.
            var serializer = new DataContractSerializer(typeof(T));
            using (var xmlReader = XmlDictionaryReader.CreateDictionaryReader(reader))
            {
                while (!xmlReader.EOF)
                {
                    // Only elements whose name and namespace match T's root contract are
                    // deserialized; everything else goes to the skip branch.
                    if (serializer.IsStartObject(xmlReader))
                    {
                        // deserialize element
                        using (var subtree = xmlReader.ReadSubtree())
                        {
                            T item;
                            try
                            {
                                // ReadSubtree limits the serializer to this one element, so a
                                // failing item cannot consume its siblings.
                                item = (T)serializer.ReadObject(subtree);
                            }
                            catch (Exception ex)
                            {
                                // A failed item is dropped and enumeration continues; without a
                                // problemHandler the exception is silently lost.
                                item = null;

                                if (problemHandler != null)
                                {
                                    problemHandler(subtree, ex);
                                }
                            }

                            if (item != null)
                            {
                                yield return item;
                            }
                        }

                        // An empty element leaves the reader on its own start tag, so step past it.
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            xmlReader.Read();
                        }
                    }
                    else
                    {
                        // skip element
                        if (skippedNodeHandler != null)
                        {
                            skippedNodeHandler(xmlReader);
                        }

                        // Advancing exactly one node means that the start tag of a non-matching
                        // wrapper element leads into its children, so items nested inside
                        // containers are still found.
                        xmlReader.Read();
                    }
                }
            }
        }
    }
}
