namespace EFTServer.Terminal.EasyBPI
{
    using System.IO;
    using System.Xml.Serialization;

    [XmlRoot("EFTConfiguration")]
    public class EasyBPIConfiguration
    {
        /// <summary>
        /// For the serializer, which fills in the properties from the file.
        /// </summary>
        private EasyBPIConfiguration()
        {
        }

        public EasyBPIConfiguration(string terminalPath)
        {
            Directory = ".\\EasyBPI";
            EasyBPIHost = "BPIHost.exe";
            IP = "127.0.0.1";
            Port = 6565;
            // Plain string concatenation, so terminalPath must already end with a directory
            // separator.
            ConfigPath = terminalPath + @"Settings\Terminal.config";
        }


        public string Directory { get; set; }
        public string EasyBPIHost { get; set; }
        public string IP { get; set; }

        /// <summary>
        /// Static, so the most recent call of the terminalPath constructor sets it for every
        /// instance. LoadSettings and
        /// SaveSettings both read it.
        /// </summary>
        private static string ConfigPath { get; set; }

        public int Port { get; set; }


        /// <summary>
        /// Overwrites the file at ConfigPath with all public properties.
        /// </summary>
        public void SaveSettings()
        {
            using (var writer = new StreamWriter(ConfigPath))
            {
                var serializer = new XmlSerializer(typeof(EasyBPIConfiguration));
                serializer.Serialize(writer, this);
            }
        }


        public static EasyBPIConfiguration LoadSettings(string terminalPath)
        {
            // The defaults set ConfigPath; if the file is missing, they are returned and nothing
            // is written to disk.
            var defaults = new EasyBPIConfiguration(terminalPath);
            if (!File.Exists(ConfigPath))
            {
                return defaults;
            }

            using (var reader = new StreamReader(ConfigPath))
            {
                var serializer = new XmlSerializer(typeof(EasyBPIConfiguration));

                return (EasyBPIConfiguration)serializer.Deserialize(reader);
            }
        }
    }
}
