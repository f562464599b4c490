/*
 * Saves one object of type T as indented XML at a fixed path and loads it back, optionally
 * deleting the file after reading. Write overwrites any existing file and logs, then rethrows, any
 * failure; Read throws IOException when the file is absent.
 */
using System.Xml;
using System.Xml.Serialization;
using Dalvitec.OPC.Configuration.Contracts;
using Serilog;

namespace Dalvitec.OPC.Configuration;

public class ObjectFileWriter<T> : IObjectFileWriter<T>
{
    public ObjectFileWriter(string objectSavePath)
    {
        ObjectSavePath = objectSavePath;
    }

    public string ObjectSavePath { get; }

    public void Write(T objectInstance)
    {
        try
        {
            var serialiser = new XmlSerializer(typeof(T));

            // Passing this set to Serialize stops the serializer from adding its default xsi and
            // xsd namespace declarations.
            var ns = new XmlSerializerNamespaces(new[]
            {
                new XmlQualifiedName(string.Empty, "urn:Abracadabra")
            });

            using var stream = new StreamWriter(ObjectSavePath);
            using var xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true
            });

            serialiser.Serialize(xmlWriter, objectInstance, ns);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to serialise object to disk");
            throw;
        }
    }

    public T Read(bool deleteFile = false)
    {
        if (!File.Exists(ObjectSavePath))
            throw new IOException($"Object file {ObjectSavePath} not found");

        T? obj = default;

        try
        {
            var serialiser = new XmlSerializer(typeof(T));

            // The using declaration disposes the stream when the try block ends, so the file is
            // closed before the finally deletes it.
            using var reader = new FileStream(ObjectSavePath, FileMode.Open);
            obj = (T?) serialiser.Deserialize(reader);
        }
        finally
        {
            // Runs even when deserialization throws, so a corrupt file is still removed when
            // deleteFile is true.
            if (deleteFile)
                File.Delete(ObjectSavePath);
        }

        return obj;
    }
}
