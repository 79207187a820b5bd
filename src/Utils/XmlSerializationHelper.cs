/*
 * Converts objects to and from XML as strings, streams and files using XmlSerializer. Every
 * serializing overload ends in the five-argument SerializeToStream, which writes through an
 * XmlWriter with UTF-8 as the default encoding. The string and file variants wrap it with a
 * MemoryStream or a FileStream. The string, stream and file deserializers read through
 * XmlTextReader with normalization off and no XmlResolver, so external resources are not resolved.
 * Serializers are built once per type and kept in a static cache shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Briraria.Platform.Daemon.Utils
{

   public static class XmlSerializationHelper
   {
      /// <summary>
      /// Keyed by the type being serialized or deserialized; in this class only GetSerializer reads
      /// or writes it.
      /// </summary>
      private static readonly Dictionary<Type, XmlSerializer> _serializerCache = new Dictionary<Type, XmlSerializer>();

      
      /// <summary>
      /// Synchronized locks on the class for static methods, making lookup-then-add atomic. Without
      /// it, two threads requesting the same new type could both reach Add, which throws on a
      /// duplicate key.
      /// </summary>
      [MethodImpl(MethodImplOptions.Synchronized)]
      private static XmlSerializer GetSerializer(Type t)
      {
         
         XmlSerializer result;
         if (!_serializerCache.TryGetValue(t, out result))
         {
            result = new XmlSerializer(t);
            _serializerCache.Add(t, result);
         }
         return result;

      }

      public static string SerializeToXml(object o, XmlSerializerNamespaces xsn, Encoding encoding)
      {
         using (MemoryStream memory = new MemoryStream())
         {
            SerializeToStream(o, memory, xsn, encoding);
            // Serializing leaves the position at the end, so without rewinding ReadToEnd would
            // return an empty string.
            memory.Seek(0, SeekOrigin.Begin);
            // StreamReader detects a byte order mark if one is present. Otherwise it reads the
            // encoding the XML was written in, UTF-8 when none was chosen.
            StreamReader reader = new StreamReader(memory, encoding ?? new UTF8Encoding());
            return reader.ReadToEnd();
         }
      }

      public static string SerializeToXml(object o, XmlSerializerNamespaces xsn)
      {
         return SerializeToXml(o, xsn, null);
      }

      public static string SerializeToXml(object o, Encoding encoding)
      {
         return SerializeToXml(o, null, encoding);
      }

      public static string SerializeToXml(object o)
      {
         return SerializeToXml(o, null, null);
      }

      public static T Deserialize<T>(XmlReader reader)
      {
         return (T)GetSerializer(typeof(T)).Deserialize(reader);
      }

      public static T DeserializeFromXml<T>(string xml)
      {
         using (StringReader stream = new StringReader(xml))
         {
            XmlTextReader reader = new XmlTextReader(stream);
            // With normalization off, attribute whitespace stays as written and character range
            // checks are skipped.
            reader.Normalization = false;
            reader.XmlResolver = null;
            return Deserialize<T>(reader);
         }
      }

      public static T DeserializeFromStream<T>(Stream stream)
      {
         T res = default(T);
         using (XmlTextReader reader = new XmlTextReader(stream))
         {
            reader.Normalization = false;
            reader.XmlResolver = null;
            res = Deserialize<T>(reader);
            reader.Close();
         }
         return res;
      }

      public static void SerializeToStream(object o, Stream stream, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializer serializer)
      {
		   XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = encoding ?? new UTF8Encoding();
         using (XmlWriter writer = XmlWriter.Create(stream, settings))
         {
            if (xsn == null)
            {
               serializer.Serialize(writer, o);
            }
            else
            {
               serializer.Serialize(writer, o, xsn);
            }
            // Closing flushes buffered output. With default settings CloseOutput is false, so the
            // caller's stream stays open, which SerializeToXml relies on to rewind and read it.
            writer.Close();
         }
      }

      public static void SerializeToStream(object o, Stream stream, XmlSerializerNamespaces xsn, Encoding encoding)
      {
         // The serializer comes from the runtime type of o, so a derived object is written as its
         // own type, and a null o throws here.
         SerializeToStream( o, stream, xsn, encoding, GetSerializer(o.GetType()));
      }

      public static void SerializeToFile(object o, string filename, XmlSerializerNamespaces xsn, Encoding encoding)
      {
         // FileMode.Create truncates an existing file, and FileShare.None blocks other opens of it
         // while writing.
         using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
         {
            SerializeToStream(o, stream, xsn, encoding);
         }
      }

      public static void SerializeToFile(object o, string filename, XmlSerializerNamespaces xsn)
      {
         SerializeToFile(o, filename, xsn, null);
      }

      public static void SerializeToFile(object o, string filename, Encoding encoding)
      {
         SerializeToFile(o, filename, null, encoding);
      }

      public static void SerializeToFile(object o, string filename)
      {
         SerializeToFile(o, filename, null, null);
      }

      public static T DeserializeFromFile<T>(string filename)
      {
         return DeserializeFromFile<T>(filename, GetSerializer(typeof(T)));
      }

      /// <summary>
      /// Uses the caller-supplied serializer as is, bypassing the cache.
      /// </summary>
      public static T DeserializeFromFile<T>(string filename, XmlSerializer serializer)
      {
         T res = default(T);
         // This reader opens the file itself, and disposing it at the end of the using block
         // releases the file.
         using (XmlTextReader reader = new XmlTextReader(filename))
         {
            reader.Normalization = false;
            reader.XmlResolver = null;
            res = (T)serializer.Deserialize(reader);
            reader.Close();
         }
         return res;
      }


   }
}
