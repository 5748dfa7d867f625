using Newtonsoft.Json.Linq;

namespace _norririo.checkout
{
    public static class SettingsHelpers
    {
        private static readonly object fileLock = new object();

        /// <summary>
        /// Writes value under the ':'-separated key into appsettings.json in the folder that Program
        /// reads it from, making the file and the objects along the key where they are missing.
        /// </summary>
        public static void AddOrUpdateAppSetting(string key, string value)
        {
            string baseDirectory = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SNAP_COMMON")))
            {
                baseDirectory = Environment.GetEnvironmentVariable("SNAP_COMMON");
            }
            string filePath = Path.Combine(baseDirectory, "appsettings.json");
            lock (fileLock)
            {
                JObject settings = File.Exists(filePath) ? JObject.Parse(File.ReadAllText(filePath)) : new JObject();
                string[] path = key.Split(':');
                JObject section = settings;
                foreach (string name in path.Take(path.Length - 1))
                {
                    if (section[name] is not JObject child)
                    {
                        section[name] = child = new JObject();
                    }
                    section = child;
                }
                section[path[^1]] = value;
                File.WriteAllText(filePath, settings.ToString());
            }
        }
    }
}
