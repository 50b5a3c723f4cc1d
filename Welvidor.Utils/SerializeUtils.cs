/*
 * Moves objects to and from text or files through three .NET serializers: data contract JSON kept
 * in memory as UTF-8, data contract XML files with an XSD schema export, and XmlSerializer files.
 * Every call builds a new serializer for the static type T. A derived runtime type must therefore
 * be declared to it, through known types for the data contract serializers or through extraTypes
 * for XmlSerializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Welvidor.Utils
{
    /// <summary>
    /// JSON text through the data contract serializer.
    /// </summary>
    public static class JSonSerializeUtils
    {
        public static string SerializeObject<T>(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, obj);
                // ToArray copies only the bytes written, not the stream's spare buffer capacity,
                // so the text has no trailing padding.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T DeserializeObject<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }

    /// <summary>
    /// Data contract XML files and their schema.
    /// </summary>
    public static class DataContractSerializeUtils
    {
        public static void WriteObjectSchema<T>(string fileName)
        {
            XsdDataContractExporter exporter = new XsdDataContractExporter();
            exporter.Export(typeof(T));
            // Export gathers T and every data contract it references into the set, which holds one
            // schema per XML namespace; all of them are written to this one file.
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                foreach (System.Xml.Schema.XmlSchema schema in exporter.Schemas.Schemas())
                    schema.Write(writer);
            }
        }

        public static void SerializeObject<T>(T obj, string fileName)
        {
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, obj);
            }
        }

        public static T DeserializeObject<T>(string fileName)
        {
            using (XmlReader reader = XmlReader.Create(fileName))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }
    }

    /// <summary>
    /// XmlSerializer files; extraTypes are the derived types the file may hold.
    /// </summary>
    public static class XmlSerializeUtils
    {
        public static void SerializeObject<T>(T obj, string fileName, Type[] extraTypes)
        {
            // A StreamWriter given only a path overwrites an existing file and writes UTF-8.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new XmlSerializer(typeof(T), extraTypes).Serialize(writer, obj);
            }
        }

        public static T DeserializeObject<T>(string fileName, Type[] extraTypes)
        {
            // The extraTypes must cover the derived types written into the file, or the serializer
            // rejects their elements.
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (T)new XmlSerializer(typeof(T), extraTypes).Deserialize(reader);
            }
        }
    }
}
