using System.IO;
using System.Xml.Serialization;

namespace Configuration
{
    /// <summary>
    /// Reads and writes the program's XML files, which lie in the current directory.
    /// </summary>
    public static class XmlFile
    {
        /// <returns>The file's object, or null when there is no file.</returns>
        public static T Load<T>(string fileName) where T : class
        {
            if (!File.Exists(fileName))
                return null;
            using (Stream stream = File.OpenRead(fileName))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public static void Save<T>(string fileName, T value)
        {
            using (Stream stream = File.Create(fileName))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
        }
    }
}
