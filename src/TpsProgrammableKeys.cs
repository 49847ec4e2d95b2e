using System;
using System.IO;
using System.Xml;
using DRAVEVIO.Robotics.Dcl.IOSystem;

namespace DRAVEVIO.Robotics.Tps.Controls {
    /// <summary>
    /// The pendant's four programmable keys, read from ProgrammableKeys.xml beside the program:
    /// under its root, one Key element for each key in key order, with the attributes type
    /// (ProgKeyTypeEnum), pressed (KeyPressedEnum) and signal (the IO signal's name).
    /// </summary>
    public class TpsProgrammableKeys {
        public enum KeyMode { Pressed, Released }
        public enum ProgKeyTypeEnum { None, SignalSet, SignalReset }
        public enum KeyPressedEnum { Press, Hold }

        public KeyAction[] keyID = new KeyAction[4];
        private IOSystem _ioSystem = new IOSystem();

        public void GetKeyDataFromXMLFile() {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgrammableKeys.xml"));
            XmlNodeList keys = document.DocumentElement.SelectNodes("Key");
            for (int i = 0; i < keyID.Length; i++) {
                XmlElement key = (XmlElement)keys[i];
                keyID[i] = new KeyAction(_ioSystem) {
                    KeyType    = (ProgKeyTypeEnum)Enum.Parse(typeof(ProgKeyTypeEnum), key.GetAttribute("type")),
                    KeyPressed = (KeyPressedEnum)Enum.Parse(typeof(KeyPressedEnum), key.GetAttribute("pressed")),
                    Signal     = key.GetAttribute("signal")
                };
            }
        }

        public void Dispose() {
            keyID = null;
            _ioSystem = null;
        }

        public class KeyAction {
            private readonly IOSystem _ioSystem;

            internal KeyAction(IOSystem ioSystem) {
                _ioSystem = ioSystem;
            }

            public KeyMode Mode { get; set; }
            public ProgKeyTypeEnum KeyType { get; set; }
            public KeyPressedEnum KeyPressed { get; set; }
            public string Signal { get; set; }

            /// <summary>
            /// SignalSet writes 1 while pressed and 0 once released; SignalReset writes 0.
            /// </summary>
            public void ExecuteAction() {
                if (KeyType == ProgKeyTypeEnum.None) {
                    return;
                }
                int value = (KeyType == ProgKeyTypeEnum.SignalSet && Mode == KeyMode.Pressed) ? 1 : 0;
                _ioSystem.WriteSignal(_ioSystem.GetSignal(Signal), value);
            }
        }
    }
}
