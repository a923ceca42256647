// Stand-in for Windows Message Queuing (System.Messaging): the formatters that write
// and read a message's body in the folder queues of MessageQueue.cs.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    /// <summary>
    /// This stub's interface reads and writes a Stream and has no CanRead. The System.Messaging
    /// interface instead works on a Message and includes CanRead.
    /// </summary>
    public interface IMessageFormatter
    {
        void Write(Stream stream, object obj);

        object Read(Stream stream);
    }

    public class XmlMessageFormatter : IMessageFormatter
    {
        private readonly Type[] targetTypes;

        public XmlMessageFormatter(Type[] targetTypes)
        {
            this.targetTypes = targetTypes;
        }

        public void Write(Stream stream, object obj)
        {
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }

        public object Read(Stream stream)
        {
            XmlReader reader = XmlReader.Create(stream);
            foreach (Type type in targetTypes)
            {
                XmlSerializer xml = new XmlSerializer(type);
                if (xml.CanDeserialize(reader))
                {
                    return xml.Deserialize(reader);
                }
            }
            throw new InvalidOperationException("The body is none of the formatter's target types");
        }
    }

    public class BinaryMessageFormatter : IMessageFormatter
    {
        private readonly BinaryFormatter formatter;

        public BinaryMessageFormatter(FormatterAssemblyStyle topObjectFormat, FormatterTypeStyle typeFormat)
        {
            formatter = new BinaryFormatter();
            formatter.AssemblyFormat = topObjectFormat;
            formatter.TypeFormat = typeFormat;
        }

        public void Write(Stream stream, object obj)
        {
            formatter.Serialize(stream, obj);
        }

        public object Read(Stream stream)
        {
            return formatter.Deserialize(stream);
        }
    }
}
