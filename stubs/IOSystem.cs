// Stand-in for the robot controller layer's IO system (DRAVEVIO.Robotics.Dcl.IOSystem): one signal
// table for the process. A signal is made on first use of its name, with value 0. Signals whose
// names start with "di" are inputs, which the controller does not let the pendant write.
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.Dcl.IOSystem {
    public class IOSignal {
        public string Name { get; internal set; }
        internal int Value;
    }

    public class IOSignalState {
        public int Value { get; internal set; }
    }

    public class IOSystem {
        private static readonly Dictionary<string, IOSignal> _signals = new Dictionary<string, IOSignal>();

        public IOSignal Ios_VP_MOTOPB {
            get { return Controller.IsSoftSafety ? GetSignal("VP_MOTOPB") : null; }
        }

        public IOSignal Ios_VP_ENABLE {
            get { return Controller.IsSoftSafety ? GetSignal("VP_ENABLE") : null; }
        }

        public IOSignal GetSignal(string name) {
            lock (_signals) {
                IOSignal signal;
                if (!_signals.TryGetValue(name, out signal)) {
                    signal = new IOSignal { Name = name };
                    _signals.Add(name, signal);
                }
                return signal;
            }
        }

        public void ReadSignal(IOSignal signal, out IOSignalState state) {
            state = new IOSignalState { Value = signal.Value };
        }

        public void WriteSignal(IOSignal signal, int value) {
            NetTrace.Write("IOSystem.WriteSignal {0} = {1}\n", signal.Name, value);
            if (signal.Name.StartsWith("di")) {
                throw new GeneralException(ReturnCodeRobAPI.E_NOT_EXECUTABLE);
            }
            signal.Value = value;
            if (signal.Name == "VP_MOTOPB" && value == 1 && Controller.IsSoftSafety) {
                Controller.SetState(Controller.StateType.MOTORS_ON);
            }
        }
    }
}
