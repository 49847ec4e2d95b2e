// Stand-in for the robot controller layer's program execution (DRAVEVIO.Robotics.Dcl.Rapid): the
// task table, program start and hold-to-run of the one virtual controller, and the Tpx simulation
// events. State is shared by all instances; VirtualController sets it and raises the events.
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.Dcl.Internal;

namespace DRAVEVIO.Robotics.Dcl.Rapid {
    public enum ExecutionMode { CONTINUE, CYCLE, INSTRUCTION, TEST_CYCLE }
    public enum RegainMode { NO_REGAIN, REGAIN_FORCED, REGAIN_FORCED_NO_CLEAR }
    public enum StartCheck { NONE }
    public enum RobUseTSPState { FROM_SETTINGS, FROM_TSP }
    public enum StartResult { STARTED, STARTED_REGAIN, STARTED_REGAIN_NO_CLEAR, STARTED_OUT_OF_PATH }
    public enum HoldToRunEvent { Started, Stopped }
    public enum TaskSelectionState { ACTIVE, NOT_ACTIVE }

    public class TaskInfo {
        public string Name { get; internal set; }
    }

    public class Task {
        public int Number { get; internal set; }
        public string Name { get; internal set; }
    }

    public class Rapid {
        public enum HoldToRunCommand { Start, Stop, ResendStep }

        public class HoldToRunArgs : EventArgs {
            public HoldToRunEvent HoldToRunEvent { get; internal set; }
        }

        public delegate void HoldToRunChangeHandler(object sender, HoldToRunArgs e);

        public class TaskPanelItem {
            internal Task Task;
            public TaskSelectionState State { get; internal set; }
        }

        internal static readonly List<Rapid> Instances = new List<Rapid>();
        private static readonly List<TaskPanelItem> _tasks = new List<TaskPanelItem> {
            new TaskPanelItem { Task = new Task { Number = 1, Name = "T_ROB1" }, State = TaskSelectionState.ACTIVE }
        };
        private static StartResult _nextResult = StartResult.STARTED;
        private static ReturnCodeRobAPI _nextError = ReturnCodeRobAPI.RRC_OK;
        private static int _nextDelay;

        public event HoldToRunChangeHandler HoldToRunChange;

        public Rapid() {
            lock (Instances) {
                Instances.Add(this);
            }
        }

        public static ExecutionMode ExecutionMode { get; set; }

        public HoldToRunCommand HoldToRun {
            set { NetTrace.Write("Rapid.HoldToRun {0}\n", value); }
        }

        public TaskInfo[] Tasks {
            get {
                lock (_tasks) {
                    return _tasks.Select(item => new TaskInfo { Name = item.Task.Name }).ToArray();
                }
            }
        }

        public static Task GetTaskReference(string name) {
            lock (_tasks) {
                return _tasks.Where(item => item.Task.Name == name).Select(item => item.Task).FirstOrDefault();
            }
        }

        public TaskPanelItem[] GetTaskPanel() {
            lock (_tasks) {
                return _tasks.ToArray();
            }
        }

        public StartResult Start(RegainMode regain, StartCheck check, RobUseTSPState tsp, ExecutionMode mode) {
            NetTrace.Write("Rapid.Start {0}, {1}, {2}, {3}\n", regain, check, tsp, mode);
            StartResult result;
            ReturnCodeRobAPI error;
            int delay;
            lock (_tasks) {
                result = _nextResult;
                error = _nextError;
                delay = _nextDelay;
                _nextResult = StartResult.STARTED;
                _nextError = ReturnCodeRobAPI.RRC_OK;
                _nextDelay = 0;
            }
            System.Threading.Thread.Sleep(delay);
            if (error != ReturnCodeRobAPI.RRC_OK) {
                throw new GeneralException(error);
            }
            return result;
        }

        internal static void SetNextStart(StartResult result, ReturnCodeRobAPI error, int delay) {
            lock (_tasks) {
                _nextResult = result;
                _nextError = error;
                _nextDelay = delay;
            }
        }

        internal static void SetTask(string name, TaskSelectionState state) {
            lock (_tasks) {
                TaskPanelItem item = _tasks.FirstOrDefault(t => t.Task.Name == name);
                if (item == null) {
                    item = new TaskPanelItem { Task = new Task { Number = _tasks.Count + 1, Name = name } };
                    _tasks.Add(item);
                }
                item.State = state;
            }
        }

        internal static void RaiseHoldToRunChange(HoldToRunEvent holdToRunEvent) {
            foreach (Rapid rapid in Instances.ToArray()) {
                rapid.HoldToRunChange?.Invoke(rapid, new HoldToRunArgs { HoldToRunEvent = holdToRunEvent });
            }
        }
    }

    public class Tpx {
        public class TpxSimEventArgs : EventArgs {
            internal readonly List<IPendingEventHandlerObjects> Pending = new List<IPendingEventHandlerObjects>();

            public string Text { get; internal set; }
            public string TaskNumber { get; internal set; }
            public string InstructionName { get; internal set; }

            public void Respond(bool answer) {
                NetTrace.Write("Tpx.Respond {0}\n", answer);
                foreach (IPendingEventHandlerObjects handler in Pending) {
                    handler.RemovePendingObject(this);
                }
            }
        }

        public delegate void TpxSimEventHandler(object sender, TpxSimEventArgs e);

        internal static readonly List<Tpx> Instances = new List<Tpx>();

        public event TpxSimEventHandler TpxSimEvent;

        public Tpx() {
            lock (Instances) {
                Instances.Add(this);
            }
        }

        public void Dispose() {
            lock (Instances) {
                Instances.Remove(this);
            }
        }

        internal static void RaiseSimEvent(string taskNumber, string instructionName, string text) {
            foreach (Tpx tpx in Instances.ToArray()) {
                TpxSimEventHandler handlers = tpx.TpxSimEvent;
                if (handlers == null) continue;
                TpxSimEventArgs args = new TpxSimEventArgs { TaskNumber = taskNumber, InstructionName = instructionName, Text = "\n" + text };
                foreach (Delegate handler in handlers.GetInvocationList()) {
                    IPendingEventHandlerObjects pending = handler.Target as IPendingEventHandlerObjects;
                    if (pending != null) {
                        pending.AddPendingObject(args);
                        args.Pending.Add(pending);
                    }
                }
                handlers(tpx, args);
            }
        }
    }
}
