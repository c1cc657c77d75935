/*
 * Holds a configuration's display name, which XmlSerializer writes as a name element, and the path
 * of its file, both kept as notifying properties.
 */
using System.Xml.Serialization;

namespace Velnodex.Model
{
    public class Configuration : NotifiableModel
    {
        [XmlElement("name")]
        public string Name
        {
            get { return Get<string>("Name"); }
            set { Set("Name", value); }
        }

        public string FilePath
        {
            get { return Get<string>("FilePath"); }
            set { Set("FilePath", value); }
        }
    }
}
