// Stand-in for the robot controller layer (DRAVEVIO.Robotics.Dcl): the pendant's device server,
// the controller and the FP log of ONE virtual controller per process. Its state is shared by all
// instances; each instance that raises events is kept in a list, so that the typed commands of
// VirtualController reach it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DRAVEVIO.Robotics.Dcl {
    public delegate void DeviceKeyEventHandler();

    public enum DevicePlatform { PC_SIMULATION, DE380, DE390 }

    public enum MastershipResource { RobAPI }

    public class DclBase {
        public static DevicePlatform Platform { get; set; } = (DevicePlatform)Enum.Parse(typeof(DevicePlatform),
            Environment.GetEnvironmentVariable("DCL_PLATFORM") ?? "PC_SIMULATION");
    }

    public class DeviceServer {
        internal static readonly List<DeviceServer> Instances = new List<DeviceServer>();

#pragma warning disable 0067 // raised through RaiseKey
        public event DeviceKeyEventHandler KeyStart, KeyStop, KeyForward, KeyBackward,
            KeyStartRelease, KeyForwardReleased, KeyBackwardReleased,
            KeyUser1, KeyUser2, KeyUser3, KeyUser4,
            KeyUser1Released, KeyUser2Released, KeyUser3Released, KeyUser4Released,
            KeyHoldToRun1, KeyHoldToRun2, KeyHoldToRun1Released, KeyHoldToRun2Released,
            KeyMechsRelease, KeyMotionModeLRRelease, KeyMotionModeA12Release, KeyIncrementRelease;
#pragma warning restore 0067

        public DeviceServer() {
            lock (Instances) {
                if (Instances.Count == 0) {
                    VirtualController.StartReading();
                }
                Instances.Add(this);
            }
        }

        public void SetTPSetting(string level) {
            NetTrace.Write("DeviceServer.SetTPSetting {0}\n", level);
        }

        internal static void RaiseKey(string name) {
            FieldInfo field = typeof(DeviceServer).GetField("Key" + name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) {
                throw new ArgumentException("unknown key " + name);
            }
            foreach (DeviceServer server in Instances.ToArray()) {
                ((DeviceKeyEventHandler)field.GetValue(server))?.Invoke();
            }
        }
    }

    public class Controller {
        public enum OperatingModeType { UNDEFINED, AUTOMATIC, MANUAL, MANUAL_REDUCE_SPEED }
        public enum StateType { MOTORS_ON, MOTORS_OFF, EMERGENCY_STOP }

        public class OperatingModeTypeArgs : EventArgs {
            public OperatingModeType OperatingMode { get; internal set; }
        }

        public class StateTypeArgs : EventArgs {
            public StateType State { get; internal set; }
        }

        public delegate void StateChangeHandler(object sender, StateTypeArgs e);
        public delegate void OperatingModeChangeHandler(object sender, OperatingModeTypeArgs e);

        internal static readonly List<Controller> Instances = new List<Controller>();
        private static readonly HashSet<string> _revokedRights = new HashSet<string>();
        private static OperatingModeType _operatingMode = OperatingModeType.AUTOMATIC;
        private static StateType _state = StateType.MOTORS_OFF;

        public event StateChangeHandler StateChange;
        public event OperatingModeChangeHandler OperatingModeChange;

        public Controller() {
            lock (Instances) {
                Instances.Add(this);
            }
        }

        public static bool IsSoftSafety { get; set; }

        public OperatingModeType OperatingMode {
            get { return _operatingMode; }
        }

        public StateType State {
            get { return _state; }
        }

        public void RequestMaster(MastershipResource resource) {
            NetTrace.Write("Controller.RequestMaster {0}\n", resource);
        }

        public void ReleaseMaster(MastershipResource resource) {
            NetTrace.Write("Controller.ReleaseMaster {0}\n", resource);
        }

        public object CheckUASRights(string right) {
            lock (_revokedRights) {
                return _revokedRights.Contains(right) ? null : right;
            }
        }

        internal static void SetRight(string right, bool granted) {
            lock (_revokedRights) {
                if (granted) _revokedRights.Remove(right);
                else _revokedRights.Add(right);
            }
        }

        internal static void SetOperatingMode(OperatingModeType mode) {
            _operatingMode = mode;
            foreach (Controller controller in Instances.ToArray()) {
                controller.OperatingModeChange?.Invoke(controller, new OperatingModeTypeArgs { OperatingMode = mode });
            }
        }

        internal static void SetState(StateType state) {
            _state = state;
            foreach (Controller controller in Instances.ToArray()) {
                controller.StateChange?.Invoke(controller, new StateTypeArgs { State = state });
            }
        }
    }

    public class FPLogMsg {
        public string TitleResource { get; set; }
        public string Title { get; set; }
        public string DescriptionInfoResource { get; set; }
        public string DescriptionInfo { get; set; }
        public string ExtendedInfoResource { get; set; }
        public string ExtendedInfo { get; set; }
    }

    public static class FPLog {
        public static void Add(FPLogMsg msg) {
            NetTrace.Write("FPLog.Add {0} {1} | {2} {3} | {4} {5}\n", msg.TitleResource, msg.Title,
                msg.DescriptionInfoResource, msg.DescriptionInfo, msg.ExtendedInfoResource, msg.ExtendedInfo);
        }
    }
}

namespace DRAVEVIO.Robotics.Dcl.Internal {
    public interface IPendingEventHandlerObjects {
        void AddPendingObject(object obj);
        void RemovePendingObject(object obj);
    }
}
