// Stand-in's own: the typed commands that drive the one virtual controller of this process, read
// from standard input one a line by a background thread that the first DeviceServer starts. Each
// command is carried out on the calling thread, as the controller raises its events on its own.
using System;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl.IOSystem;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

namespace DRAVEVIO.Robotics.Dcl {
    public static class VirtualController {
        internal static void StartReading() {
            Thread reader = new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    Execute(line);
                }
            });
            reader.IsBackground = true;
            reader.Name = "VirtualController";
            reader.Start();
        }

        /// <summary>
        /// Carries out one typed command and prints what it did, or why it failed.
        /// </summary>
        public static void Execute(string line) {
            string[] words = line.Trim().Split(new char[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            try {
                NetTrace.Write("> {0}: {1}\n", line.Trim(), Run(words));
            }
            catch (Exception e) {
                NetTrace.Write("> {0}: error: {1}\n", line.Trim(), e.Message);
            }
        }

        private static string Run(string[] words) {
            switch (words[0]) {
                case "key":
                    DeviceServer.RaiseKey(Word(words, 1));
                    return "Key" + words[1] + " raised";
                case "mode":
                    Controller.SetOperatingMode(Parse<Controller.OperatingModeType>(words, 1));
                    return "OperatingModeChange raised";
                case "state":
                    Controller.SetState(Parse<Controller.StateType>(words, 1));
                    return "StateChange raised";
                case "softsafety":
                    Controller.IsSoftSafety = OnOff(words, 1);
                    return "IsSoftSafety " + Controller.IsSoftSafety;
                case "uas":
                    Controller.SetRight(Word(words, 1), OnOff(words, 2));
                    return words[1] + (OnOff(words, 2) ? " granted" : " revoked");
                case "execmode":
                    Rapid.Rapid.ExecutionMode = Parse<ExecutionMode>(words, 1);
                    return "ExecutionMode " + Rapid.Rapid.ExecutionMode;
                case "task":
                    Rapid.Rapid.SetTask(Word(words, 1), Parse<TaskSelectionState>(words, 2));
                    return "task " + words[1] + " " + words[2];
                case "result":
                    int delay = words.Length > 2 ? int.Parse(words[2]) : 0;
                    Rapid.Rapid.SetNextStart(Parse<StartResult>(words, 1), ReturnCodeRobAPI.RRC_OK, delay);
                    return "the next start returns " + words[1] + " after " + delay + " ms";
                case "error":
                    Rapid.Rapid.SetNextStart(StartResult.STARTED, Parse<ReturnCodeRobAPI>(words, 1), 0);
                    return "the next start throws " + words[1];
                case "holdtorun":
                    Rapid.Rapid.RaiseHoldToRunChange(Parse<HoldToRunEvent>(words, 1));
                    return "HoldToRunChange raised";
                case "sim":
                    Tpx.RaiseSimEvent(Word(words, 1), Word(words, 2), words.Length > 3 ? words[3] : string.Empty);
                    return "TpxSimEvent raised";
                case "signal":
                    IOSignal signal = new IOSystem.IOSystem().GetSignal(Word(words, 1));
                    if (words.Length > 2) signal.Value = int.Parse(words[2]);
                    return signal.Name + " = " + signal.Value;
                case "taf":
                    TafReflector.SendTafReflectorMessage(new TafReflectionMessage(Word(words, 1), Word(words, 2), null));
                    return "sent";
                case "exit":
                    Form mainWindow = Application.OpenForms[0];
                    mainWindow.BeginInvoke(new MethodInvoker(mainWindow.Close));
                    return "closing";
                default:
                    throw new ArgumentException("unknown command");
            }
        }

        private static string Word(string[] words, int index) {
            if (words.Length <= index) throw new ArgumentException("argument " + index + " is missing");
            return words[index];
        }

        private static T Parse<T>(string[] words, int index) {
            return (T)Enum.Parse(typeof(T), Word(words, index));
        }

        private static bool OnOff(string[] words, int index) {
            if (Word(words, index) != "on" && words[index] != "off") throw new ArgumentException("on or off expected");
            return words[index] == "on";
        }
    }
}
