using System;
using System.IO;
using System.Xml;

namespace DRAVEVIO.Robotics.Tps.Settings {
    public enum TaskPanelSetting {
        OnlyNormalTasks
    }

    /// <summary>
    /// The pendant's system settings: each section is an element under the root, each property an
    /// attribute of it. An empty file name means FPSystemSettings.xml beside the program.
    /// </summary>
    public class TpsFPSystemSettings {
        private readonly XmlDocument _document = new XmlDocument();

        public TpsFPSystemSettings(string file) {
            _document.Load(file == string.Empty ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FPSystemSettings.xml") : file);
        }

        public string GetProperty(string section, string property) {
            XmlElement element = _document.DocumentElement[section];
            return element == null || !element.HasAttribute(property) ? null : element.GetAttribute(property);
        }
    }

    /// <summary>
    /// The section WarnAtStart of the system settings.
    /// </summary>
    public static class WarnAtStartProperties {
        public static bool WarnAtStart {
            get { return Read("WarnAtStart"); }
        }

        public static bool ButtonCursorVisible {
            get { return Read("ButtonCursorVisible"); }
        }

        private static bool Read(string property) {
            return new TpsFPSystemSettings(string.Empty).GetProperty("WarnAtStart", property) == "true";
        }
    }
}
