/*
 * Describes one addon as notifying properties kept by key in the base model through Get and Set:
 * its name, description, homepage, the address of its update manifest, a timestamp and whether it
 * is installed.
 */
namespace Velnodex.Model
{
    public class Addon : NotifiableModel
    {
        public string Name
        {
            get { return Get<string>("Name"); }
            set { Set("Name", value); }
        }

        public string Description
        {
            get { return Get<string>("Description"); }
            set { Set("Description", value); }
        }

        public string Homepage
        {
            get { return Get<string>("Homepage"); }
            set { Set("Homepage", value); }
        }

        public string UpdateFile
        {
            get { return Get<string>("UpdateFile"); }
            set { Set("UpdateFile", value); }
        }

        public long Timestamp
        {
            // Stored under the key "Time", not the property name, so anything that reads the
            // stored value by key must use "Time".
            get { return Get<long>("Time"); }
            set { Set("Time", value); }
        }

        public bool Installed
        {
            get { return Get<bool>("Installed"); }
            set { Set("Installed", value); }
        }
    }
}
