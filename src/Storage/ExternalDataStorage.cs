/*
 * Reads and writes ExternalData.xml as a list of KitchenExternalData under an ExternalData root
 * element. Callers change the entries returned by GetDataToRead in place and then call Save, which
 * writes that same list back. A Save with no earlier GetDataToRead writes the initial empty list.
 * GetData reads the file afresh on each call, so it does not see edits that have not been saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Plugin.AutoClosing.App.Storage
{
    /// <summary>
    /// The kitchen data stored in ExternalData.xml beside the plug-in's assembly.
    /// </summary>
    public static class ExternalDataStorage
    {
        /// <summary>
        /// Worked out once, when the type is first used, from the folder of this assembly.
        /// </summary>
        private static readonly string FilePath =
            Path.Combine(Path.GetDirectoryName(typeof(ExternalDataStorage).Assembly.Location), "ExternalData.xml");

        /// <summary>
        /// The root name is given explicitly, so the file's root element is ExternalData rather
        /// than XmlSerializer's default name for a list.
        /// </summary>
        private static readonly XmlSerializer Serializer =
            new XmlSerializer(typeof(List<KitchenExternalData>), new XmlRootAttribute("ExternalData"));

        /// <summary>
        /// The entries last returned by GetDataToRead, which Save writes back.
        /// </summary>
        private static List<KitchenExternalData> dataToRead = new List<KitchenExternalData>();

        public static List<KitchenExternalData> GetDataToRead()
        {
            dataToRead = Read();

            return dataToRead;
        }

        public static void Save()
        {
            // File.Create truncates an existing file, so the file afterwards holds exactly
            // dataToRead.
            using (var stream = File.Create(FilePath))
            {
                Serializer.Serialize(stream, dataToRead);
            }
        }

        public static KitchenExternalData GetData(Guid kitchenOrderId)
        {
            return Read().FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);
        }

        private static List<KitchenExternalData> Read()
        {
            // A missing file counts as no entries, not as an error.
            if (!File.Exists(FilePath))
            {
                return new List<KitchenExternalData>();
            }

            using (var stream = File.OpenRead(FilePath))
            {
                return (List<KitchenExternalData>)Serializer.Deserialize(stream);
            }
        }
    }
}
