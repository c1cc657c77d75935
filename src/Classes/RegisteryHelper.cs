using Microsoft.Win32;

namespace Velnodex.Classes
{
    public static class RegisteryHelper
    {
        /// <summary>
        /// Reads a registry value; default(T) when the key holds no such value.
        /// </summary>
        public static T GetValue<T>(string key, string valueName)
        {
            return (T)Registry.GetValue(key, valueName, default(T));
        }
    }
}
