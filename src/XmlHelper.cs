/*
 * Converts objects to and from XML with XmlSerializer, reading from plain or gzip files, byte
 * arrays, strings, streams and XmlElement fragments. Every path gets its serializer from
 * GetSerializer, which keeps one default serializer per root type plus one per distinct ordered
 * list of extra types, in a static cache guarded by a lock, so repeated calls reuse serializers
 * instead of building new ones. The element helpers rename the root: ToXmlElement moves the
 * serialized child nodes under an element the caller names, and Load(XmlElement) wraps an
 * element's children in one named after the type so the serializer accepts them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;

public class XmlHelper
{
    public const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Keyed by root type and shared by all threads, so it is only read or written inside lock
    /// (Cache).
    /// </summary>
    private static Dictionary<Type, TypeCache> Cache = new Dictionary<Type, TypeCache>();

    private static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
    {
        lock (Cache)
        {
            TypeCache entry;
            // The entry and its default serializer are created on first use even when extra types
            // are given, because the entry is made before extraTypes is checked.
            if (!Cache.TryGetValue(type, out entry))
            {
                Cache[type] = entry = new TypeCache(type);
            }

            // A null array and an empty array both map to the default serializer, and a call with
            // no params arguments passes an empty array.
            if (extraTypes == null || extraTypes.Length == 0)
            {
                return entry.Serializer;
            }

            if (entry.Overrides == null)
            {
                entry.Overrides = new List<TypeCache.OverrideCache>();
            }

            // This is a linear search that matches on the same types in the same order, so {A, B}
            // and {B, A} get two separate cached serializers.
            foreach (TypeCache.OverrideCache existing in entry.Overrides)
            {
                if (existing.MatchesTypes(extraTypes))
                {
                    return existing.OverrideSerializer;
                }
            }

            TypeCache.OverrideCache created = new TypeCache.OverrideCache(type, extraTypes);
            entry.Overrides.Add(created);
            return created.OverrideSerializer;
        }
    }

    public static T Load<T>(string path, params Type[] extraTypes)
    {
        XmlSerializer serializer = GetSerializer(typeof(T), extraTypes);

        // Lookup order: the plain path is used if it exists and does not end in .gz, otherwise
        // path + ".gz" is tried, so a missing "a.xml" with an existing "a.xml.gz" is read
        // decompressed.
        if (!path.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase) && File.Exists(path))
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    return (T)serializer.Deserialize(stream);
                }
                catch (XmlException ex)
                {
                    // Only an XmlException that reaches this point is rethrown with the file path
                    // added; other exception types pass through unchanged.
                    throw new XmlException("Error parsing " + path + ": " + ex.Message, ex);
                }
            }
        }

        string compressedPath = path;
        if (!compressedPath.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase))
        {
            compressedPath += ".gz";
        }

        if (File.Exists(compressedPath))
        {
            using (FileStream fileStream = File.OpenRead(compressedPath))
            using (GZipStream gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
            {
                try
                {
                    return (T)serializer.Deserialize(gzipStream);
                }
                catch (XmlException ex)
                {
                    throw new XmlException("Error parsing " + compressedPath + ": " + ex.Message, ex);
                }
            }
        }

        // Reached only when neither the plain file nor the compressed file exists.
        throw new Exception(path + " does not exist!");
    }

    public static object Load(XmlElement element, Type type, params Type[] extraTypes)
    {
        if (element == null)
        {
            return null;
        }

        XmlSerializer serializer = GetSerializer(type, extraTypes);
        // Only child nodes are copied into this new root, so attributes on the source element are
        // not seen by the serializer.
        XmlElement root = element.OwnerDocument.CreateElement(GetXmlTypeName(type));
        foreach (object child in element.ChildNodes)
        {
            XmlNode node = child as XmlNode;
            if (node != null)
            {
                // A deep clone leaves the caller's element and its children untouched.
                root.AppendChild(node.CloneNode(true));
            }
        }

        using (XmlNodeReader reader = new XmlNodeReader(root))
        {
            return serializer.Deserialize(reader);
        }
    }

    public static T Load<T>(XmlElement element, params Type[] extraTypes)
    {
        return (T)Load(element, typeof(T), extraTypes);
    }

    public static string GetXmlTypeName(Type type)
    {
        // Uses the TypeName of an XmlType attribute, including one inherited from a base class,
        // and otherwise the CLR type name.
        object[] attributes = type.GetCustomAttributes(typeof(XmlTypeAttribute), true);
        if (attributes.Length != 0 && attributes[0] is XmlTypeAttribute)
        {
            return (attributes[0] as XmlTypeAttribute).TypeName;
        }
        return type.Name;
    }

    public static XmlElement ToXmlElement(object value, string elementName, bool includeType)
    {
        if (value == null)
        {
            return null;
        }

        XmlDocument document = new XmlDocument();
        document.LoadXml(SerializeToString(value));
        XmlElement element = document.CreateElement(elementName);
        if (includeType)
        {
            // Writes an xsi:type attribute naming the value's type, so a reader can tell which
            // type to load.
            element.SetAttribute("type", XsiNamespace, GetXmlTypeName(value.GetType()));
        }

        // AppendChild moves each node out of the parsed root, so Item(0) is always the next one
        // and the loop ends when the root is empty, while the root's own attributes stay behind.
        while (document.DocumentElement.ChildNodes.Count > 0)
        {
            element.AppendChild(document.DocumentElement.ChildNodes.Item(0));
        }

        return element;
    }

    public static T Load<T>(byte[] data, params Type[] extraTypes)
    {
        XmlSerializer serializer = GetSerializer(typeof(T), extraTypes);
        using (MemoryStream stream = new MemoryStream(data))
        {
            return (T)serializer.Deserialize(stream);
        }
    }

    /// <summary>
    /// The stream is not disposed here and stays owned by the caller.
    /// </summary>
    public static T ReadFromStream<T>(Stream stream, params Type[] extraTypes)
    {
        return (T)GetSerializer(typeof(T), extraTypes).Deserialize(stream);
    }

    public static void SaveToFile(object value, string path, params Type[] extraTypes)
    {
        // The serializer is chosen by the value's runtime type, so a null value throws at GetType.
        XmlSerializer serializer = GetSerializer(value.GetType(), extraTypes);
        using (FileStream stream = File.Create(path))
        {
            serializer.Serialize(stream, value);
        }
    }

    public static void WriteToStream(object value, Stream stream, params Type[] extraTypes)
    {
        GetSerializer(value.GetType(), extraTypes).Serialize(stream, value);
    }

    public static void WriteToStream<T>(object value, Stream stream, params Type[] extraTypes)
    {
        // The serializer is chosen by T instead of the value's runtime type.
        GetSerializer(typeof(T), extraTypes).Serialize(stream, value);
    }

    public static string SerializeToString(object value, params Type[] extraTypes)
    {
        if (value == null)
        {
            return null;
        }

        XmlSerializer serializer = GetSerializer(value.GetType(), extraTypes);
        using (StringWriter writer = new StringWriter())
        {
            serializer.Serialize(writer, value);
            // StringWriter reports UTF-16, so the XML declaration in the returned string names
            // utf-16.
            return writer.ToString();
        }
    }

    public static byte[] SerializeToBytes(object value, params Type[] extraTypes)
    {
        if (value == null)
        {
            return null;
        }

        XmlSerializer serializer = GetSerializer(value.GetType(), extraTypes);
        using (MemoryStream stream = new MemoryStream())
        {
            serializer.Serialize(stream, value);
            return stream.ToArray();
        }
    }

    public static string SerializeAsType<T>(object value)
    {
        if (value == null)
        {
            return null;
        }

        // Passing an empty array means the default serializer for T is used.
        XmlSerializer serializer = GetSerializer(typeof(T), new Type[0]);
        using (StringWriter writer = new StringWriter())
        {
            serializer.Serialize(writer, value);
            return writer.ToString();
        }
    }

    public static T DeserializeFromString<T>(string xml, params Type[] extraTypes)
    {
        // Null or empty input returns default(T) without parsing.
        if (string.IsNullOrEmpty(xml))
        {
            return default(T);
        }

        XmlSerializer serializer = GetSerializer(typeof(T), extraTypes);
        using (StringReader reader = new StringReader(xml))
        {
            return (T)serializer.Deserialize(reader);
        }
    }

    /// <summary>
    /// Holds the default serializer for one root type and, created lazily, the serializers for each
    /// list of extra types.
    /// </summary>
    private class TypeCache
    {
        public readonly XmlSerializer Serializer;
        public List<OverrideCache> Overrides;

        public TypeCache(Type type)
        {
            Serializer = new XmlSerializer(type);
        }

        public class OverrideCache
        {
            public Type[] OverrideTypes;
            public XmlSerializer OverrideSerializer;

            public OverrideCache(Type type, Type[] extraTypes)
            {
                // The clone keeps later changes to the caller's array from altering this cache
                // key.
                OverrideTypes = (Type[])extraTypes.Clone();
                OverrideSerializer = new XmlSerializer(type, extraTypes);
            }

            public bool MatchesTypes(Type[] extraTypes)
            {
                // A null list never matches, although GetSerializer has already returned the
                // default serializer before passing null here.
                if (extraTypes == null || OverrideTypes == null)
                {
                    return false;
                }

                if (extraTypes.Length != OverrideTypes.Length)
                {
                    return false;
                }

                for (int i = 0; i < extraTypes.Length; i++)
                {
                    if (extraTypes[i] != OverrideTypes[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
