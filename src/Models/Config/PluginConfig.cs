/*
 * Deserializes Config.xml with XmlSerializer into the ClosedTypes setting and a list of V1 and V2
 * rule sets.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Plugin.AutoClosing.App.Models.Config
{
    /// <summary>
    /// The settings read from Config.xml.
    /// </summary>
    public class PluginConfig : IPluginConfig
    {
        public ClosedTypes ClosedTypes { get; set; }

        /// <summary>
        /// Lets the Versions element hold V1 and V2 child elements, each read as its own type.
        /// </summary>
        [XmlArrayItem(typeof(V1))]
        [XmlArrayItem(typeof(V2))]
        public List<VersionBase> Versions { get; set; }

        public static PluginConfig Load(string path)
        {
            // A missing file throws FileNotFoundException; malformed XML makes Deserialize throw
            // InvalidOperationException.
            using (var stream = File.OpenRead(path))
            {
                return (PluginConfig)new XmlSerializer(typeof(PluginConfig)).Deserialize(stream);
            }
        }
    }
}
