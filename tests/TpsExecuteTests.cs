/*
 * Console output for the whole run goes into one static StringWriter. The constructor saves the
 * two settings files and sets the shared virtual controller back to a fixed baseline. A test may
 * then edit those files with Set and builds its TpsExecute with Open, which clears the log so that
 * Log and Starts cover only what follows start-up. Dispose closes every form and writes the files
 * back. Controller state, the console and the files are shared by all tests, so tests must not run
 * in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVEVIO.Robotics.Tps.Tests {
    /// <summary>
    /// Each test builds TpsExecute as the start does, over the stand-ins of one virtual controller,
    /// raises the controller's events from another thread with its typed commands, pumps the UI
    /// thread and reads what the stand-ins print and which boxes are open.
    /// </summary>
    public class TpsExecuteTests : IDisposable {
        /// <summary>
        /// Full name of the view type that Tps.exe supplies. Tests put it into the settings as a
        /// view or a test view, and compare the main window's first control against it.
        /// </summary>
        private const string View = "DRAVEVIO.Robotics.Tps.Windows.Forms.TpsControl";
        /// <summary>
        /// Holds all console output of the run. Writes go through _syncLog, because output can come
        /// from the worker threads that Run starts while the UI thread reads it.
        /// </summary>
        private static readonly StringWriter _log = new StringWriter();
        private static readonly TextWriter _syncLog = TextWriter.Synchronized(_log);
        private static readonly string _bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Original text of each settings file, keyed by file name. It is read before the test can
        /// edit the file and written back in Dispose.
        /// </summary>
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();
        /// <summary>
        /// Turns message keys into the displayed strings, so boxes and buttons are found by their
        /// localized text.
        /// </summary>
        private readonly TpsResourceManager _tpsRM = new TpsResourceManager();
        private Form _mainWindow;
        private TpsExecute _execute;

        /// <summary>
        /// Set once, before any test runs, so every Console write of the run ends up in _log.
        /// </summary>
        static TpsExecuteTests() {
            Console.SetOut(_syncLog);
        }

        /// <summary>
        /// The controller is process-wide, so each test starts from the same baseline: AUTOMATIC,
        /// motors off, soft safety off, IO write right granted, T_ROB1 active, the next start
        /// returning STARTED, and VP_MOTOPB at 0. These commands run on the test thread before this
        /// test's TpsExecute exists.
        /// </summary>
        public TpsExecuteTests() {
            foreach (string file in new[] { "FPSystemSettings.xml", "ProgrammableKeys.xml" }) {
                _files[file] = File.ReadAllText(Path.Combine(_bin, file));
            }
            foreach (string command in new[] { "mode AUTOMATIC", "state MOTORS_OFF", "softsafety off", "uas UAS_IO_WRITE on",
                                               "task T_ROB1 ACTIVE", "result STARTED", "signal VP_MOTOPB 0" }) {
                VirtualController.Execute(command);
            }
        }

        /// <summary>
        /// The TpsExecute is disposed first, then every open form. The forms are copied to an array
        /// first, because disposing a form removes it from Application.OpenForms while that
        /// collection is being enumerated. The files are restored last, which undoes any Set the
        /// test made.
        /// </summary>
        public void Dispose() {
            if (_execute != null) _execute.Dispose();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
            foreach (KeyValuePair<string, string> file in _files) File.WriteAllText(Path.Combine(_bin, file.Key), file.Value);
        }

        /// <summary>
        /// Disposes any earlier TpsExecute, so only one instance reacts to the controller, and sets
        /// the platform before building the new one. The log is cleared after AutoStartViews, so
        /// start-up output is not counted.
        /// </summary>
        private void Open(DevicePlatform platform = DevicePlatform.PC_SIMULATION) {
            if (_execute != null) _execute.Dispose();
            DclBase.Platform = platform;
            _mainWindow = new Form();
            _execute = new TpsExecute(_mainWindow, new TafSite(_mainWindow), new DeviceServer(), new Controller(), new Rapid());
            _mainWindow.Show();
            _execute.AutoStartViews();
            ClearLog();
        }

        /// <summary>
        /// Sets one attribute on the first element under the root that matches the XPath section,
        /// then saves the file; for example, Key[3] picks the third Key element. If nothing
        /// matches, the indexer gives null and SetAttribute throws a NullReferenceException.
        /// </summary>
        private static void Set(string file, string section, string attribute, string value) {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(_bin, file));
            ((XmlElement)document.DocumentElement.SelectNodes(section)[0]).SetAttribute(attribute, value);
            document.Save(Path.Combine(_bin, file));
        }

        /// <summary>
        /// ViewsFollowTheOperatingMode shows which section serves which mode: ViewInAuto serves
        /// AUTOMATIC, ViewInManual serves MANUAL_REDUCE_SPEED and ViewInManFull serves MANUAL.
        /// </summary>
        private static void SetView(string section, string dll, string type) {
            Set("FPSystemSettings.xml", section, "dll", dll);
            Set("FPSystemSettings.xml", section, "type", type);
        }

        /// <summary>
        /// Takes the same lock that the synchronized writer's methods take on themselves, so a read
        /// never sees a write from another thread half done.
        /// </summary>
        private static string Log {
            get { lock (_syncLog) return _log.ToString(); }
        }

        /// <summary>
        /// Clears under the same lock, so a write running at the same moment is not cut in half.
        /// </summary>
        private static void ClearLog() {
            lock (_syncLog) _log.GetStringBuilder().Clear();
        }

        /// <summary>
        /// Returns the lines that begin with Rapid.Start since the last clear, in the order they
        /// were written. Tests compare these lines with the expected start arguments.
        /// </summary>
        private static string[] Starts {
            get { return Log.Split('\n').Where(line => line.StartsWith("Rapid.Start ")).ToArray(); }
        }

        /// <summary>
        /// Runs the message loop in 10 ms steps until the condition holds or the time runs out. It
        /// checks once more at the end, so a condition met on the last step still counts. Pump(()
        /// =&gt; false, 50) just lets about 50 ms of queued UI work run.
        /// </summary>
        private static bool Pump(Func<bool> until, int milliseconds = 3000) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < milliseconds) {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return until();
        }

        /// <summary>Carries out a typed command on its own thread, as the controller raises its events.</summary>
        private static void Run(string command) {
            Thread thread = new Thread(() => VirtualController.Execute(command));
            thread.Start();
            // Pumping instead of calling Join keeps the UI thread handling messages while the
            // event handlers run, so any work they hand to the UI thread can finish. A command
            // still running after 10 s fails the test, with the command as the message.
            Assert.True(Pump(() => !thread.IsAlive, 10000), command);
            // Lets UI work queued just before the thread ended run before the test asserts.
            Pump(() => false, 50);
        }

        /// <summary>
        /// Yields the control itself and then all its descendants, depth first, so labels and
        /// buttons nested in panels are searched too.
        /// </summary>
        private static IEnumerable<Control> All(Control control) {
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
        }

        /// <summary>
        /// Joins the texts with newlines, so a test can match a whole line by wrapping it in \n.
        /// </summary>
        private static string Texts(Control control) {
            return string.Join("\n", All(control).Select(c => c.Text));
        }

        /// <summary>
        /// Finds visible forms, other than the main window, that show the localized text anywhere
        /// in their controls. Two results mean the same box was opened twice.
        /// </summary>
        private Form[] Boxes(string key) {
            return Application.OpenForms.Cast<Form>()
                .Where(form => form != _mainWindow && form.Visible && Texts(form).Contains(_tpsRM.GetString(key))).ToArray();
        }

        /// <summary>
        /// Gives null when no such box is open. SingleOrDefault throws when two are open, so every
        /// use also asserts that there is at most one.
        /// </summary>
        private Form Box(string key) {
            return Boxes(key).SingleOrDefault();
        }

        /// <summary>
        /// Clicks the first button whose text is the localized key, and throws if there is none. It
        /// then pumps briefly so the box's reaction can run.
        /// </summary>
        private void Click(Form box, string key) {
            All(box).OfType<Button>().First(button => button.Text == _tpsRM.GetString(key)).PerformClick();
            Pump(() => false, 50);
        }

        [Fact]
        public void StartKeyInAutomaticStartsACycleWhenATaskIsActive() {
            Open();
            Run("key Start");
            Assert.Equal(new[] { "Rapid.Start NO_REGAIN, NONE, FROM_SETTINGS, CYCLE" }, Starts);

            // With no active task, the second Start key is refused: Starts keeps its single entry
            // and the task warning box opens.
            Run("task T_ROB1 NOT_ACTIVE");
            Run("key Start");
            Assert.Single(Starts);
            Assert.NotNull(Box("COMMON_TXT_TASKWARNINGMESSAGE"));
        }

        [Fact]
        public void StartInManualNeedsTheCurrentAppToBeATestView() {
            // The test view list holds two comma-separated names with View second. Since View is
            // the MANUAL view, only MANUAL passes the test-view rule, and in MANUAL_REDUCE_SPEED
            // the Start key only warns.
            Set("FPSystemSettings.xml", "AdditionalTestView", "TestView", "Other.View," + View);
            SetView("ViewInManFull", "Tps.exe", View);
            Open();
            Run("mode MANUAL_REDUCE_SPEED");
            Run("key Start");
            Assert.Empty(Starts);
            Click(Box("COMMON_TXT_PPWARNINGMESSAGE"), "COMMON_TXT_OK");

            Run("mode MANUAL");
            Run("key Start");
            // The manual start uses REGAIN_FORCED and FROM_TSP, where the automatic start uses
            // NO_REGAIN and FROM_SETTINGS. It also sends the OnlyNormalTasks setting.
            Assert.Equal(new[] { "Rapid.Start REGAIN_FORCED, NONE, FROM_TSP, CYCLE" }, Starts);
            Assert.Contains("DeviceServer.SetTPSetting OnlyNormalTasks", Log);
        }

        [Fact]
        public void ForwardContinuesACycleAndBackwardRunsATestCycle() {
            Open();
            // In CYCLE execution mode, Forward sends CONTINUE and Backward sends TEST_CYCLE, in
            // the order the keys arrived.
            Run("execmode CYCLE");
            Run("key Forward");
            Run("key Backward");
            Assert.Equal(new[] { "Rapid.Start NO_REGAIN, NONE, FROM_SETTINGS, CONTINUE",
                                 "Rapid.Start NO_REGAIN, NONE, FROM_SETTINGS, TEST_CYCLE" }, Starts);
        }

        [Fact]
        public void StopDropsTheChosenRegain() {
            Open();
            Run("result STARTED_REGAIN");
            Run("key Start");
            Click(Box("VIEWRCO_TXT_REGAINMSG2"), "COMMON_TXT_YES");
            // Stop drops the Yes given to the regain question. After Stop, the next Start goes
            // back to NO_REGAIN, whereas in RegainAndPathResultsAskTheOperator the Start after Yes
            // uses REGAIN_FORCED.
            Run("key Stop");
            Run("key Start");
            Assert.Equal("Rapid.Start NO_REGAIN, NONE, FROM_SETTINGS, CYCLE", Starts.Last());
        }

        [Fact]
        public void HoldToRunOnSimulation() {
            Open();
            Run("key HoldToRun1");
            // Pump gives the hold-to-run call up to 3 s to show up in the log.
            Assert.True(Pump(() => Log.Contains("Rapid.HoldToRun Start")));
            Run("key HoldToRun1Released");
            Assert.True(Pump(() => Log.Contains("Rapid.HoldToRun Stop")));

            // The controller's own HoldToRunChange events open and close the hold-to-run box.
            Run("holdtorun Started");
            Assert.NotNull(Box("VIEWRCO_TXT_H2RMSG"));
            Run("holdtorun Stopped");
            Assert.Null(Box("VIEWRCO_TXT_H2RMSG"));
        }

        [Fact]
        public void StartKeyHeldInManualOnDE380ResendsTheStep() {
            Set("FPSystemSettings.xml", "AdditionalTestView", "TestView", View);
            SetView("ViewInManFull", "Tps.exe", View);
            // The mode is set before Open, so the view started at Open is the MANUAL view, which
            // is also the test view.
            Run("mode MANUAL");
            Open(DevicePlatform.DE380);
            Run("key Start");
            Assert.True(Pump(() => Log.Contains("Rapid.HoldToRun ResendStep")));
            Run("key StartRelease");
            Assert.True(Pump(() => Log.Contains("Rapid.HoldToRun Stop")));
            string log = Log;
            // Checks that the hold-to-run Start was written before ResendStep.
            Assert.True(log.IndexOf("Rapid.HoldToRun Start") < log.IndexOf("Rapid.HoldToRun ResendStep"));
        }

        [Fact]
        public void TafStartMessageStartsACycleButNotInManualOnDE380() {
            Open();
            Run("taf TpsExecute START");
            Assert.Equal(new[] { "Rapid.Start NO_REGAIN, NONE, FROM_SETTINGS, CYCLE" }, Starts);

            // The second Open disposes the first TpsExecute and clears the log. On DE380 in
            // MANUAL, the TAF message then neither starts nor opens the warning box that the Start
            // key opens in StartInManualNeedsTheCurrentAppToBeATestView.
            Open(DevicePlatform.DE380);
            Run("mode MANUAL");
            Run("taf TpsExecute START");
            Assert.Empty(Starts);
            Assert.Null(Box("COMMON_TXT_PPWARNINGMESSAGE"));
        }

        [Fact]
        public void RegainAndPathResultsAskTheOperator() {
            Open();
            Run("result STARTED_REGAIN");
            Run("key Start");
            // Answering Yes to the regain question makes the next Start REGAIN_FORCED.
            Click(Box("VIEWRCO_TXT_REGAINMSG2"), "COMMON_TXT_YES");
            Run("key Start");
            Assert.Equal("Rapid.Start REGAIN_FORCED, NONE, FROM_SETTINGS, CYCLE", Starts.Last());

            Run("result STARTED_REGAIN");
            Run("key Start");
            // Answering No opens a second warning box, and Yes there makes the next Start
            // REGAIN_FORCED_NO_CLEAR.
            Click(Box("VIEWRCO_TXT_REGAINMSG2"), "COMMON_TXT_NO");
            Click(Box("VIEWRCO_TXT_REGAINWARNINGMSG"), "COMMON_TXT_YES");
            Run("key Start");
            Assert.Equal("Rapid.Start REGAIN_FORCED_NO_CLEAR, NONE, FROM_SETTINGS, CYCLE", Starts.Last());

            Run("result STARTED_OUT_OF_PATH");
            Run("key Start");
            Assert.NotNull(Box("VIEWRCO_TXT_PATHREMAINMSG"));

            // With a 500 ms delay, the start result comes after Run returns, so the test waits for
            // the regain box with Pump.
            Run("result STARTED_REGAIN 500");
            Run("key Start");
            Assert.True(Pump(() => Box("VIEWRCO_TXT_REGAINMSG2") != null));
        }

        [Fact]
        public void StartErrorsShowOneErrorBox() {
            Open();
            Run("key Start");
            // The first Start succeeded. Two failing starts in a row still leave only one error
            // box, because the second error does not open another.
            Run("error E_RAPID_SYNTAX_ERROR");
            Run("key Start");
            Run("error E_RAPID_QUOTA");
            Run("key Start");
            Assert.Single(Boxes("CTRLEXEC_TXT_STARTERRORCAPTION"));
            Click(Box("CTRLEXEC_TXT_STARTERRORMSG1"), "COMMON_TXT_OK");

            // A start that fails with E_ILLEGAL_CHANGE shows no error box.
            Run("error E_ILLEGAL_CHANGE");
            Run("key Start");
            Assert.Empty(Boxes("CTRLEXEC_TXT_STARTERRORCAPTION"));

            Run("result STARTED_OUT_OF_PATH");
            Run("key Start");
            Click(Box("VIEWRCO_TXT_PATHREMAINMSG"), "COMMON_TXT_OK");
            // After the path box is closed, a start that fails with E_NOT_EXECUTABLE does not open
            // it again.
            Run("error E_NOT_EXECUTABLE");
            Run("key Start");
            Assert.Null(Box("VIEWRCO_TXT_PATHREMAINMSG"));
        }

        [Fact]
        public void ViewsFollowTheOperatingMode() {
            // Each mode gets a different view: View for AUTOMATIC, the WinForms Button type for
            // MANUAL_REDUCE_SPEED, and a type in a dll that doesn't exist for MANUAL.
            SetView("ViewInAuto", "Tps.exe", View);
            SetView("ViewInManual", typeof(Button).Assembly.Location, typeof(Button).FullName);
            SetView("ViewInManFull", "Missing.dll", View);
            Open();
            Assert.Equal(View, _mainWindow.Controls[0].GetType().FullName);

            // The hold-to-run box opened here must close when the mode changes.
            Run("holdtorun Started");
            Run("mode MANUAL_REDUCE_SPEED");
            Assert.Null(Box("VIEWRCO_TXT_H2RMSG"));
            Assert.IsType<Button>(_mainWindow.Controls[0]);

            // A view that can't be loaded is logged to FPLog with its type and dll names.
            Run("mode MANUAL");
            Assert.Contains("FPLog.Add STBEVT_TXT_STARTVIEWPRBLM", Log);
            Assert.Contains("Tps.Windows.Forms.TpsControl (Missing.dll)", Log);
        }

        [Fact]
        public void SimulatedInstructionAsksTheOperator() {
            Open();
            // Execute splits a line into at most four words, so everything after the second MoveL
            // arrives as one argument. The box shows that text on a line of its own and also names
            // T_ROB1.
            Run("sim 1 MoveL MoveL p10, v1000, z50, tool0;");
            Form box = Box("VIEWRCO_TXT_SIMINSTRTITLE");
            Assert.Contains("\nMoveL p10, v1000, z50, tool0;\n", Texts(box));
            Assert.Contains("T_ROB1", Texts(box));
            Click(box, "COMMON_TXT_YES");
            Run("sim 1 MoveL MoveL p10, v1000, z50, tool0;");
            Click(Box("VIEWRCO_TXT_SIMINSTRTITLE"), "COMMON_TXT_NO");
            // The operator's Yes and No reach the controller as Tpx.Respond True and Tpx.Respond
            // False.
            Assert.Contains("Tpx.Respond True\n", Log);
            Assert.Contains("Tpx.Respond False\n", Log);

            // A long instruction wraps into lines of at most 40 characters; here it breaks after
            // the comma before z50. Each doubled backslash in the literal is a single backslash in
            // the text.
            Run("sim 1 MoveL MoveL Offs(p10,100,0,0), v1000\\V:=500, z50, tool0\\WObj:=wobj1;");
            string[] lines = Texts(Box("VIEWRCO_TXT_SIMINSTRTITLE")).Split('\n');
            Assert.Contains(" z50, tool0\\WObj:=wobj1;", lines);
            Assert.All(lines, line => Assert.True(line.Length <= 40, line));
            // A sim event without instruction text closes the open box.
            Run("sim 1 none");
            Assert.Null(Box("VIEWRCO_TXT_SIMINSTRTITLE"));
        }

        [Fact]
        public void ProgrammableKeysWriteTheirSignals() {
            Open();
            // Pressing User1 writes do1 as 1, and releasing it writes 0.
            Run("key User1");
            Run("key User1Released");
            Assert.Contains("IOSystem.WriteSignal do1 = 1\n", Log);
            Assert.Contains("IOSystem.WriteSignal do1 = 0\n", Log);

            // Without the IO write right, two presses of User2 write nothing and open one
            // access-denied box, not two.
            Run("uas UAS_IO_WRITE off");
            Run("key User2");
            Run("key User2");
            Assert.Single(Boxes("VIEWUAS_TXT_ACCDENIEDMSG"));
            Assert.DoesNotContain("WriteSignal do2", Log);

            Run("uas UAS_IO_WRITE on");
            // The file is edited after Open here. Pointing the third key's signal at di1 makes
            // User3 show the reject box.
            Set("ProgrammableKeys.xml", "Key[3]", "signal", "di1");
            Run("key User3");
            Assert.NotNull(Box("VIEWRCO_TXT_RCOREJECTMSG"));
        }

        [Fact]
        public void ShortcutKeysOnDE390SendJoggingMessages() {
            // On DE390, releasing each shortcut key sends one JOGGINGKEYS message through
            // TafReflector.
            Open(DevicePlatform.DE390);
            foreach (string key in new[] { "Mechs", "MotionModeLR", "MotionModeA12", "Increment" }) {
                Run("key " + key + "Release");
            }
            Assert.Contains("TafReflector JOGGINGKEYS CHANGE_MECH\n", Log);
            Assert.Contains("TafReflector JOGGINGKEYS CHANGE_LR\n", Log);
            Assert.Contains("TafReflector JOGGINGKEYS CHANGE_A12\n", Log);
            Assert.Contains("TafReflector JOGGINGKEYS CHANGE_INCREMENT\n", Log);
        }

        [Fact]
        public void SoftSafetyTurnsTheMotorsOnBeforeTheStart() {
            Set("FPSystemSettings.xml", "AdditionalTestView", "TestView", View);
            SetView("ViewInManual", "Tps.exe", View);
            Open();
            // With soft safety on in AUTOMATIC, Start writes VP_MOTOPB, then requests mastership,
            // then starts, and never writes VP_ENABLE. Matching the joined lines as one string
            // checks that order.
            Run("softsafety on");
            Run("key Start");
            Assert.Contains("IOSystem.WriteSignal VP_MOTOPB = 1\nController.RequestMaster RobAPI\nRapid.Start", Log);
            Assert.DoesNotContain("VP_ENABLE", Log);

            // After the motors and the signal are reset, a start in MANUAL_REDUCE_SPEED, made a
            // test view above, also writes VP_ENABLE between VP_MOTOPB and the mastership request.
            Run("state MOTORS_OFF");
            Run("signal VP_MOTOPB 0");
            Run("mode MANUAL_REDUCE_SPEED");
            Run("key Start");
            Assert.Contains("VP_MOTOPB = 1\nIOSystem.WriteSignal VP_ENABLE = 1\nController.RequestMaster RobAPI\nRapid.Start", Log);
        }

        [Fact]
        public void WarnAtStartAsksTheEditorFirst() {
            Set("FPSystemSettings.xml", "WarnAtStart", "WarnAtStart", "true");
            bool ready = true;
            // The lambda reads ready each time a message arrives, so setting ready to false later
            // changes the editor's answer.
            TafReflectorEventHandler editor = (sender, e) => ((StartMessage)e.Data).ReadyToExecute = ready;
            TafReflector.SubscribeCategory(this, editor, new[] { "WARN_AT_START" });
            try {
                Open();
                Run("key Start");
                // The editor is asked before mastership is requested.
                Assert.Contains("TafReflector WARN_AT_START EDITOR_READY_TO_EXECUTE\nController.RequestMaster", Log);
                ready = false;
                // An editor that is not ready to execute blocks the second start.
                Run("key Start");
                Assert.Single(Starts);
            }
            finally {
                // TafReflector subscriptions outlive the test, so this one is removed even when an
                // assertion fails.
                TafReflector.UnsubscribeCategory(this, editor, new[] { "WARN_AT_START" });
            }
        }

        [Fact]
        public void DisposeEndsHoldToRunAndLetsGoOfTheKeys() {
            Open();
            _execute.Dispose();
            Assert.Contains("Rapid.HoldToRun Stop\n[TpsExecute]::Dispose. Hold2run disposed\n", Log);
            // After Dispose, Start, a programmable key and hold-to-run have no effect, so the only
            // HoldToRun line left is the Stop written by Dispose.
            Run("key Start");
            Run("key User1");
            Run("key HoldToRun1");
            Assert.Empty(Starts);
            Assert.DoesNotContain("WriteSignal", Log);
            Assert.Single(Log.Split('\n'), line => line.StartsWith("Rapid.HoldToRun"));
        }
    }
}
