/*
 * Converts objects to and from JSON in two ways. The generic methods use
 * DataContractJsonSerializer with the simple dictionary format for a known type T. The object
 * overloads use JavaScriptSerializer, which yields dictionaries, arrays and primitives. File and
 * string inputs are turned into bytes or text and passed down to the byte or string method of the
 * same family. Every method catches all exceptions and reports failure as false or null instead of
 * throwing.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;

namespace norveRio
{
    /// <summary>
    /// @tag data_type, file, json
    /// </summary>

    public class wJson
    {
        public static bool deserializeJsonFromBytes<T>(out T t, byte[] bytes, int index = 0, int count = -1) where T: class
        {
            // t is cleared first, so it is null whenever false is returned.
            t = null;
            if (bytes == null) return false;
            // A negative count means the rest of the array from index; for example, 10 bytes with
            // index 4 reads 6 bytes.
            if (count < 0) count = bytes.Length - index;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (var memStream = new MemoryStream(bytes, index, count, false))
                {
                    t = (T)serializer.ReadObject(memStream);
                    return true;
                }
            }
            catch { return false; }
        }

        public static bool deserializeJsonFromFile<T>(out T t, string fileName, Encoding encoding = null) where T : class
        {
            t = null;
            if (fileName == null) return false;
            try
            {
                // The file is read with the given encoding or the system default, but
                // deserializeJsonFromString then re-encodes the text as UTF-8 regardless.
                return deserializeJsonFromString(out t, File.ReadAllText(fileName, encoding ?? Encoding.Default));
            }
            catch { return false; }
        }

        public static bool deserializeJsonFromString<T>(out T t, string str, Encoding encoding = null) where T : class
        {
            t = null;
            // The encoding only converts the string into bytes for the serializer; a null string
            // returns false.
            return str != null && deserializeJsonFromBytes(out t, (encoding ?? Encoding.UTF8).GetBytes(str));
        }

        public static object deserializeJsonFromBytes(byte[] bytes, Encoding encoding = null)
        {
            if (bytes == null) return null;
            try
            {
                // Bytes are decoded as UTF-8 unless another encoding is given, then parsed by the
                // untyped string overload.
                return deserializeJsonFromString((encoding ?? Encoding.UTF8).GetString(bytes));
            }
            catch { return null; }
        }

        public static object deserializeJsonFromFile(string fileName, Encoding encoding = null)
        {
            if (fileName == null) return null;
            try
            {
                return deserializeJsonFromString(File.ReadAllText(fileName, encoding ?? Encoding.Default));
            }
            catch { return null; }
        }

        public static object deserializeJsonFromString(string str)
        {
            if (str == null) return null;
            try
            {
                return new JavaScriptSerializer().DeserializeObject(str);
            }
            catch { return null; }
        }

        public static bool serializeJsonToFile<T>(T data, bool indent, string fileName) where T : class
        {
            if (data == null) return false;
            try
            {
                using (var memStream = new MemoryStream())
                {
                    // The writer owns memStream and indents with two spaces when indent is true;
                    // Flush must run before the buffer is read, or buffered JSON could be missing
                    // from it.
                    using (var writer = JsonReaderWriterFactory.CreateJsonWriter(memStream, Encoding.UTF8, true, indent, "  "))
                    {
                        new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(writer, data);
                        writer.Flush();
                        // File.WriteAllText with Encoding.UTF8 writes a byte-order mark before the
                        // text.
                        File.WriteAllText(fileName, Encoding.UTF8.GetString(memStream.ToArray()), Encoding.UTF8);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static string serializeJsonToString<T>(T data, bool indent) where T : class
        {
            if (data == null) return null;
            try
            {
                using (var memStream = new MemoryStream())
                {
                    using (var writer = JsonReaderWriterFactory.CreateJsonWriter(memStream, Encoding.UTF8, true, indent, "  "))
                    {
                        new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(writer, data);
                        writer.Flush();
                        return Encoding.UTF8.GetString(memStream.ToArray());
                    }
                }
            }
            catch { return null; }
        }

        public static string serializeJsonToString(object data)
        {
            if (data == null) return null;
            try
            {
                // Produces compact JSON, since this path has no indent option.
                return new JavaScriptSerializer().Serialize(data);
            }
            catch { return null; }
        }
    }
}
