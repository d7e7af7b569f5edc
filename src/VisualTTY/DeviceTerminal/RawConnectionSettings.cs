/*
 * Pairs a terminal's settings with an icon and saves them as XML to FileName, which is itself
 * never written.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace VisualTTY.DeviceTerminal
{
    public class RawConnectionSettings
    {
        public DeviceTerminalSettings Settings;

        [XmlIgnore]
        public string FileName;

        public string Icon;

        public void Save()
        {
            var ser = new XmlSerializer(typeof(RawConnectionSettings));
            // File.Create overwrites any existing file.
            using (var fOut = File.Create(FileName))
                ser.Serialize(fOut, this);
        }

        /// <summary>
        /// Stamps the current time into the settings and saves; without a file name it does
        /// nothing.
        /// </summary>
        public void UpdateLastUsedTime()
        {
            if (string.IsNullOrEmpty(FileName))
                return;
            Settings.LastConnectionTime = DateTime.Now.ToFileTime();
            Save();
        }
    }
}
