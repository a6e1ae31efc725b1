using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace LostCamps.Logic
{
    /// <summary>
    /// JSON through DataContractJsonSerializer, which ships with the game's runtime and reads the
    /// [DataContract] records without another library.
    /// </summary>
    internal static class JsonFiles
    {
        internal static T Read<T>(string path) => Decode<T>(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>
        /// Creates the folder first, since nothing else makes worlds/.
        /// </summary>
        internal static void Save<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, Encode(value), new UTF8Encoding(false));
        }

        internal static T Decode<T>(string json)
        {
            using (var s = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);
        }

        internal static string Encode<T>(T value)
        {
            using (var s = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(s, value);
                return Encoding.UTF8.GetString(s.ToArray());
            }
        }
    }
}
