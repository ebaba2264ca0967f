/*
 * Wraps XmlSerializer to turn objects into XML strings, byte arrays, streams, files and
 * XmlElements and back again. Every serializing method here except LoadAllFromAppData gets its
 * serializer from CreateAndCacheSerializer. That method keeps one default serializer per root
 * type, plus one serializer per distinct ordered list of extra types, in a shared static
 * dictionary guarded by a lock. File loading falls back to a gzip-compressed copy. The app-data
 * helpers remember each object's path in SavedFileName, so a later save overwrites the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;

public partial class SerializationHelper
{
    /// <summary>
    /// Base for objects saved under local app data; SavedFileName holds the full path they were
    /// last saved to or loaded from.
    /// </summary>
    public class SerializableObjectWithFileNameTracking
    {
        /// <summary>
        /// Kept out of the XML so the path is not written into the file itself.
        /// </summary>
        [XmlIgnore]
        public string SavedFileName = null;
    }

    /// <summary>
    /// Shared by all threads; every read and write of it happens inside the lock in
    /// CreateAndCacheSerializer.
    /// </summary>
    private static Dictionary<Type, SerializerEntry> serializersByType = new Dictionary<Type, SerializerEntry>();
    /// <summary>
    /// Each of these characters in a file name is replaced by an underscore in SaveToAppData.
    /// </summary>
    private const string InvalidFileNameChars = "/\\@:<>*?[].";
    public const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Returns the cached serializer for type, creating it on first use. With null or empty
    /// involvesTypes the default serializer is returned. Otherwise Overrides is searched for an
    /// entry whose extra types match in the same order, so {A,B} and {B,A} get separate entries.
    /// The whole lookup runs under the lock, so two callers never build duplicate entries for one
    /// key.
    /// </summary>
    private static XmlSerializer CreateAndCacheSerializer(Type type, Type[] involvesTypes)
    {
        SerializerEntry serializerCache;
        lock (serializersByType)
        {
            if (!serializersByType.TryGetValue(type, out serializerCache))
            {
                // Creating the entry always builds the default serializer, even when the caller
                // only needs an override.
                serializersByType[type] = serializerCache = new SerializerEntry(type);
            }

            if ((involvesTypes == null) || (involvesTypes.Length == 0))
            {
                return serializerCache.DefaultSerializer;
            }

            if (serializerCache.Overrides == null)
            {
                serializerCache.Overrides = new List<SerializerEntry.OverrideSerializer>();
            }

            foreach (SerializerEntry.OverrideSerializer entry in serializerCache.Overrides)
            {
                if (entry.MatchesTypes(involvesTypes))
                {
                    return entry.Serializer;
                }
            }

            // No match: build a serializer for this exact extra-type list and remember it.
            var newEntry = new SerializerEntry.OverrideSerializer(type, involvesTypes);
            serializerCache.Overrides.Add(newEntry);
            return newEntry.Serializer;
        }
    }

    [MethodTag]
    public static T1 DeserializeFromString<T1>(string str, params Type[] extraTypes)
    {
        T1 result;
        // A null or empty string yields default(T1), which is null for reference types, without
        // touching the serializer.
        if (string.IsNullOrEmpty(str))
        {
            result = default(T1);
            return result;
        }

        XmlSerializer serializer = CreateAndCacheSerializer(typeof(T1), extraTypes);
        using (var reader = new StringReader(str))
        {
            result = (T1)serializer.Deserialize(reader);
        }

        return result;
    }

    [MethodTag]
    public static T1 LoadFromStream<T1>(Stream stream, params Type[] extraTypes) =>
        (T1)CreateAndCacheSerializer(typeof(T1), extraTypes).Deserialize(stream);

    /// <summary>
    /// Picks the serializer by obj's runtime type, so the root element follows the object's actual
    /// class; WriteTypedToStream uses the static T1 instead.
    /// </summary>
    public static void WriteToStream(object obj, Stream stream, params Type[] extraTypes) =>
        CreateAndCacheSerializer(obj.GetType(), extraTypes).Serialize(stream, obj);

    public static void WriteTypedToStream<T1>(T1 obj, Stream stream, params Type[] extraTypes) =>
        CreateAndCacheSerializer(typeof(T1), extraTypes).Serialize(stream, obj);

    public static void SaveToFile(object obj, string path, params Type[] extraTypes)
    {
        XmlSerializer serializer = CreateAndCacheSerializer(obj.GetType(), extraTypes);
        // File.Create truncates an existing file, so its old content is replaced.
        using (var fileStream = File.Create(path))
        {
            serializer.Serialize(fileStream, obj);
        }
    }

    public static byte[] SaveToBytes(object obj, params Type[] extraTypes)
    {
        XmlSerializer serializer = CreateAndCacheSerializer(obj.GetType(), extraTypes);
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, obj);
            // ToArray copies only the bytes written, not the stream's whole buffer.
            return memoryStream.ToArray();
        }
    }

    public static string SerializeToString(object obj, params Type[] extraTypes)
    {
        if (obj == null)
        {
            return null;
        }

        XmlSerializer serializer = CreateAndCacheSerializer(obj.GetType(), extraTypes);
        using (var stringWriter = new StringWriter())
        {
            serializer.Serialize(stringWriter, obj);
            return stringWriter.ToString();
        }
    }

    public static string SerializeToStringAs<T1>(object obj)
    {
        if (obj == null)
        {
            return null;
        }

        // The serializer is chosen by T1, not by obj's runtime type, and the empty type list
        // resolves to the cached default serializer.
        XmlSerializer serializer = CreateAndCacheSerializer(typeof(T1), new Type[0]);
        using (var stringWriter = new StringWriter())
        {
            serializer.Serialize(stringWriter, obj);
            return stringWriter.ToString();
        }
    }

    [MethodTag]
    public static T1 LoadFromBytes<T1>(byte[] data, params Type[] extraTypes)
    {
        XmlSerializer serializer = CreateAndCacheSerializer(typeof(T1), extraTypes);
        using (var memoryStream = new MemoryStream(data))
        {
            return (T1)serializer.Deserialize(memoryStream);
        }
    }

    [MethodTag]
    public static T1 LoadFromFile<T1>(string path, params Type[] extraTypes)
    {
        XmlSerializer serializer = CreateAndCacheSerializer(typeof(T1), extraTypes);

        // A plain path that exists is read uncompressed first; a path already ending in .gz skips
        // straight to the compressed branch. Example: if "a.xml" is missing but "a.xml.gz" exists,
        // the gzip file is loaded.
        if (!path.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase) && File.Exists(path))
        {
            using (var fileStream = File.OpenRead(path))
            {
                try
                {
                    return (T1)serializer.Deserialize(fileStream);
                }
                catch (XmlException ex)
                {
                    // Rethrows with the file name prepended so parse errors show which file
                    // failed, keeping the original exception as the inner one.
                    throw new XmlException("Error parsing " + path + ": " + ex.Message, ex);
                }
            }
        }

        string gzPath = path;
        if (!gzPath.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase))
        {
            gzPath += ".gz";
        }

        if (File.Exists(gzPath))
        {
            using (var fileStream = File.OpenRead(gzPath))
            using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
            {
                try
                {
                    return (T1)serializer.Deserialize(gzipStream);
                }
                catch (XmlException ex)
                {
                    throw new XmlException("Error parsing " + gzPath + ": " + ex.Message, ex);
                }
            }
        }
        // Reached when neither path nor its .gz variant exists.
        throw new Exception(path + " does not exist!");
    }

    /// <summary>
    /// The file name is worked out only on the first save. After that SavedFileName is reused, so
    /// the object keeps overwriting the same file even if fileName changes.
    /// </summary>
    public static void SaveToAppData<T1>(T1 obj, string dirName, string fileName, string extension)
        where T1 : SerializableObjectWithFileNameTracking
    {
        if (obj.SavedFileName == null)
        {
            string localFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localFilesDir = System.IO.Path.Combine(localFilesDir, dirName);
            Directory.CreateDirectory(localFilesDir);

            // Example: "a/b:c" with extension ".xml" becomes "a_b_c.xml"; '.' is in the set too,
            // so "v1.2" becomes "v1_2".
            char[] nameChars = fileName.ToCharArray();
            for (int i = 0; i < nameChars.Length; i++)
            {
                if (InvalidFileNameChars.IndexOf(nameChars[i]) != -1)
                {
                    nameChars[i] = '_';
                }
            }

            obj.SavedFileName = System.IO.Path.Combine(localFilesDir, new string(nameChars) + extension);
        }

        // Called without extra types, so the default serializer for obj's runtime type is used.
        SaveToFile(obj, obj.SavedFileName);
    }

    /// <summary>
    /// Reads every file in the app-data folder matching the extension and stores each file's path
    /// in SavedFileName, so SaveToAppData writes back to it. A file that fails to open or parse is
    /// skipped. A failure outside the loop returns whatever was collected so far.
    /// </summary>
    public static List<T1> LoadAllFromAppData<T1>(string dirName, string extension) where T1 : SerializableObjectWithFileNameTracking
    {
        List<T1> list = new List<T1>();

        try
        {
            var serializer = new XmlSerializer(typeof(T1));
            string localFilesDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dirName);
            Directory.CreateDirectory(localFilesDir);
            // The extension becomes a wildcard pattern, e.g. ".xml" gives "*.xml".
            string[] fileNames = Directory.GetFiles(localFilesDir, "*" + extension);

            foreach (string fileName in fileNames)
            {
                try
                {
                    using (var fileStream = File.OpenRead(fileName))
                    {
                        T1 obj = (T1)serializer.Deserialize(fileStream);
                        obj.SavedFileName = fileName;
                        list.Add(obj);
                    }
                }
                catch { }
            }
        }
        catch { }

        return list;
    }

    /// <summary>
    /// Uses the TypeName of the first XmlTypeAttribute found, inherited ones included, and
    /// otherwise the CLR type name.
    /// </summary>
    public static string GetXmlTypeName(Type type)
    {
        object[] customAttributes = type.GetCustomAttributes(typeof(XmlTypeAttribute), inherit: true);
        if ((customAttributes.Length != 0) && (customAttributes[0] is XmlTypeAttribute))
        {
            return ((XmlTypeAttribute)customAttributes[0]).TypeName;
        }

        return type.Name;
    }

    /// <summary>
    /// Copies node's children under a new element named after type's XML type name, so the
    /// serializer sees the root name it expects whatever the source element is called. Attributes
    /// on node itself are not copied.
    /// </summary>
    public static object DeserializeElementAs(XmlElement node, Type type, params Type[] extraTypes)
    {
        if (node == null)
        {
            return null;
        }

        XmlSerializer serializer = CreateAndCacheSerializer(type, extraTypes);
        // Created in node's own document so the cloned children can be appended to it; it is never
        // inserted into that document.
        XmlElement newNode = node.OwnerDocument.CreateElement(GetXmlTypeName(type));
        foreach (object child in node.ChildNodes)
        {
            XmlNode childNode = child as XmlNode;
            if (childNode != null)
            {
                // Deep clones leave the original node and its children untouched.
                newNode.AppendChild(childNode.CloneNode(deep: true));
            }
        }

        using (var reader = new XmlNodeReader(newNode))
        {
            return serializer.Deserialize(reader);
        }
    }

    [MethodTag]
    public static T1 DeserializeElement<T1>(XmlElement node, params Type[] extraTypes) =>
        (T1)DeserializeElementAs(node, typeof(T1), extraTypes);

    /// <summary>
    /// Serializes obj to a string, parses it, then moves the root's children under a new element
    /// called name; the original root and its attributes are dropped. When isElemnet is true, an
    /// xsi:type attribute holding obj's XML type name is added in the schema-instance namespace.
    /// The result belongs to a private XmlDocument.
    /// </summary>
    public static XmlElement SerializeToElement(object obj, string name, bool isElemnet)
    {
        if (obj == null)
        {
            return null;
        }

        var xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(SerializeToString(obj));
        XmlElement xmlElement = xmlDocument.CreateElement(name);
        if (isElemnet)
        {
            xmlElement.SetAttribute("type", XsiNamespace, GetXmlTypeName(obj.GetType()));
        }

        // AppendChild moves a node out of its old parent, so item 0 is always the next unmoved
        // child and the loop ends when the root is empty.
        while (xmlDocument.DocumentElement.ChildNodes.Count > 0)
        {
            xmlElement.AppendChild(xmlDocument.DocumentElement.ChildNodes.Item(0));
        }

        return xmlElement;
    }

    /// <summary>
    /// Only constructs an ObjectFileCache from the given path and fallback.
    /// </summary>
    [MethodTag]
    public static ObjectFileCache<T1> OpenCollection<T1>(string path, Capabilities fallback = Capabilities.None) where T1 : new() =>
        new ObjectFileCache<T1>(path, fallback);

    /// <summary>
    /// One cache slot per root type: DefaultSerializer is built eagerly, while Overrides is created
    /// lazily by CreateAndCacheSerializer.
    /// </summary>
    private class SerializerEntry
    {
        public readonly XmlSerializer DefaultSerializer;
        public List<OverrideSerializer> Overrides;

        public SerializerEntry(Type serializedType)
        {
            DefaultSerializer = new XmlSerializer(serializedType);
        }

        public class OverrideSerializer
        {
            public Type[] ExtraTypes;
            public XmlSerializer Serializer;

            public OverrideSerializer(Type rootType, Type[] involvesTypes)
            {
                // Copies the array so later changes to the caller's params array cannot alter the
                // cache key.
                ExtraTypes = (Type[])involvesTypes.Clone();
                Serializer = new XmlSerializer(rootType, involvesTypes);
            }

            /// <summary>
            /// Matches by position and exact type identity, so order matters; a null list never
            /// matches.
            /// </summary>
            public bool MatchesTypes(Type[] types)
            {
                if (types == null || ExtraTypes == null) return false;

                if (types.Length != ExtraTypes.Length)
                {
                    return false;
                }

                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] != ExtraTypes[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Read-only pairing of a value with a DateTime, both fixed at construction.
    /// </summary>
    public struct TimestampedValue<T1>
    {
        public readonly T1 Value;
        public readonly DateTime Timestamp;

        public TimestampedValue(T1 value, DateTime timestamp)
        {
            Value = value;
            Timestamp = timestamp;
        }
    }
}
