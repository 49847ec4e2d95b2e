/*
 * Connects device key presses and controller, RAPID and simulation events to program starts,
 * hold-to-run commands, dialogs and view launches. The constructor subscribes to the device
 * server, controller, Rapid and Tpx objects and starts a hold-to-run worker thread. Dispose
 * removes those subscriptions and waits for that thread to end. Start keys and the "START"
 * reflector message go through _StartExecute. It checks warn-at-start receivers, test views and
 * active tasks, calls Rapid.Start on a background thread, and turns the outcome into regain, path
 * or error dialogs. UI work reaches dialogs through Invoke, which needs the window handle forced
 * in the constructor.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using DRAVEVIO.Robotics;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.IOSystem;
using DRAVEVIO.Robotics.Dcl.Internal;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Settings;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

/*
Description:
	This control is continuously being executed when the TPU starts. It registers itself 
	to DCL releted objects and waits for corresponding data sent from DCL. Then it either returns back
	the control to DCL e.g. treat the data and close down or sends its own data thus behaving like a
	sender(this control is actually sending start commands to the robot program).
*/

namespace DRAVEVIO.Robotics.Tps.Controls {
    /// <summary>
    /// Shared state is guarded in three ways: lock(this) for the hold-to-run counter, flags and
    /// subscriptions; a volatile flag for the motors-on wait; and an Interlocked handoff between
    /// _StartExecute and its start thread. The IPendingEventHandlerObjects list has its own lock
    /// object.
    /// </summary>
    internal class TpsExecute : TpsControl, IPendingEventHandlerObjects {
        /// <summary>
        /// Stays false until AutoStartViews runs. Before that, _launchAppOnOpModeChange returns at
        /// once, so mode changes launch no view.
        /// </summary>
        private bool _readyToLaunchApp;
        /// <summary>
        /// Set while an error box from _showErrorMsg is open and cleared by its close handler, so
        /// repeated start errors do not stack boxes.
        /// </summary>
        private bool _errorMsgBoxShown = false;
        private bool _active;
        /// <summary>
        /// Each of these two flags keeps its warning dialog to a single instance. It is set when
        /// the box opens and cleared by the box's answer handler, or when showing it throws.
        /// </summary>
        private bool _OnNoTestWindowDialogShown;
        private bool _OnNoTasksWindowDialogShown;

        private TpsResourceManager _tpsRM;
        
        /// <summary>
        /// Regain mode handed to the next Rapid.Start. _StartExecute sets REGAIN_FORCED in MANUAL,
        /// and the regain dialogs set REGAIN_FORCED or REGAIN_FORCED_NO_CLEAR for the following
        /// start. The start thread, the end of _StartExecute, the Stop key and any controller state
        /// other than MOTORS_ON all reset it to NO_REGAIN.
        /// </summary>
        private RegainMode               _regainmode;
        /// <summary>
        /// Assigned only in the constructor, so every start passes StartCheck.NONE.
        /// </summary>
        private StartCheck               _startCheck;
        /// <summary>
        /// Tells Rapid.Start whether to take tasks from the task selection panel or from settings.
        /// _StartExecute recomputes it for each start.
        /// </summary>
        private RobUseTSPState           _startTasks;

        private Control                  _parent;

        private DeviceServer             _devServer;
        private Controller               _dclController;
        private Rapid                    _dclRapid;
        private Tpx                      _dclTpx;

        /// <summary>
        /// The simulation event that the open simulate dialog answers. It is replaced only when no
        /// simulate dialog is open, so Respond always goes to the event that was shown.
        /// </summary>
        private Tpx.TpxSimEventArgs      _latestSimulationEvent;
        private TpsFPSystemSettings      _tpsFPSystemSettings;
        private TpsProgrammableKeys      _progKeys;
        
        private ITafSite               _itafSite;
        private TacContainerContext    _tacContainerContext;

        /// <summary>
        /// Handles of dialogs opened with an out parameter. Null means no such dialog is tracked,
        /// and _launchMessageBox skips a kind whose field is non-null. _closeMessageBox closes,
        /// disposes and nulls them.
        /// </summary>
        private Control                _msgBoxHold2Run;
        private Control                _msgBoxRegain;
        private Control                _msgBoxSimulate;
        private Control                _msgBoxPathRemain;
        /// <summary>
        /// Suppresses repeated access-denied boxes from keyExec until the user presses OK.
        /// </summary>
        private bool                   _uasMsgShown;

        /// <summary>
        /// Created on the first AddPendingObject and guarded by _lockPendingObjects, not by
        /// lock(this).
        /// </summary>
        private ArrayList              _pendingObjects;
        private object                 _lockPendingObjects = new object();

        /// <summary>
        /// Created once on the first warn-at-start check and reused, with ReadyToExecute reset to
        /// true before every send.
        /// </summary>
        private StartMessage             _startMsg;

        /// <summary>
        /// Prebuilt messages for the four extra DE390 keys; they stay null on other platforms,
        /// where those key events are not subscribed.
        /// </summary>
        private TafReflectionMessage     mechsMsg;
        private TafReflectionMessage     coordMsg;
        private TafReflectionMessage     bladeMsg;
        private TafReflectionMessage     gridMsg;

        /// <summary>
        /// Static, so it is shared by every instance. The start thread writes it when Rapid.Start
        /// returns, and _StartExecute reads it after its 200 ms wait. It is preset to STARTED
        /// before each thread starts.
        /// </summary>
        private static StartResult       result;
        private IOSystem                 _dclIO;
        /// <summary>
        /// Cleared before motors-on signals are written and set by _OnStateChanged on MOTORS_ON. It
        /// is volatile because ProcessMotorOnYuMi polls it in a loop on another thread.
        /// </summary>
        private volatile bool            bMotorOn;

        /// <summary>
        /// When true, hold-to-run also applies in MANUAL_REDUCE_SPEED and not just in MANUAL; see
        /// IsHoldToRunActive.
        /// </summary>
        private bool _holdToRunInManualMode;
        public bool HoldToRunInManualMode
        {
            get { return _holdToRunInManualMode; }
            set { _holdToRunInManualMode = value; }
        }
        
        /// <summary>
        /// Evaluates IsHoldToRunActive against the controller's current operating mode at each
        /// read.
        /// </summary>
        private bool HoldToRunActive
        {
            get
            {
                return IsHoldToRunActive(_dclController.OperatingMode);
            }
        }

        #region *** constructors and destructor ***
        /// <summary>
        /// Each DCL argument may be null. A null one is traced, its field stays null and its
        /// subscriptions are skipped, and the null checks in Dispose then skip it too. Without a
        /// device server, neither the hold-to-run thread nor its events and timer are created.
        /// </summary>
        public TpsExecute(Control parent, ITafSite tafSite, DeviceServer devServer, Controller dclController, Rapid dclRapid) {
            try {
                _active                 = true;

                _OnNoTestWindowDialogShown = false;

                _parent                 = parent;
                _itafSite               = tafSite;
                _regainmode             = RegainMode.NO_REGAIN;
                _tpsRM                  = new TpsResourceManager();
                _progKeys               = new TpsProgrammableKeys();
                
                // Settings are read with an empty string argument. The same settings object later
                // supplies the additional test view list.
                _tpsFPSystemSettings    = new TpsFPSystemSettings(string.Empty);

                // The fields are cleared before any subscription, so Dispose only unsubscribes
                // from objects that were actually stored.
                _devServer              = null;
                _dclController          = null;
                _dclRapid               = null;

                _msgBoxHold2Run         = null;
                _msgBoxRegain           = null;
                _msgBoxSimulate         = null;
                _msgBoxPathRemain       = null;

                // register to the device servers events
                if (devServer == null) {
                    NetTrace.Write("[TpsExecute]: Dcl.DeviceServer instance is null\n");
                }
                else {
                    _devServer = devServer;
                    _devServer.KeyStart             += new DeviceKeyEventHandler(_OnPlay);
                    _devServer.KeyStop              += new DeviceKeyEventHandler(_OnStop);
                    _devServer.KeyForward           += new DeviceKeyEventHandler(_OnForward);
                    _devServer.KeyBackward          += new DeviceKeyEventHandler(_OnBackward);

                    // Key-release events for start, forward and backward exist only on DE380 and
                    // DE390; Dispose uses the same platform test to remove them.
                    if (DclBase.Platform == DevicePlatform.DE380 || DclBase.Platform == DevicePlatform.DE390) {
                        _devServer.KeyStartRelease      += new DeviceKeyEventHandler(_OnPlayRelease);
                        _devServer.KeyForwardReleased   += new DeviceKeyEventHandler(_OnForwardRelease);
                        _devServer.KeyBackwardReleased  += new DeviceKeyEventHandler(_OnBackwardRelease);
                    }
                    _devServer.KeyUser1             += new DeviceKeyEventHandler(_OnKeyUser1);
                    _devServer.KeyUser1Released     += new DeviceKeyEventHandler(_OnKeyUser1Released);
                    _devServer.KeyUser2             += new DeviceKeyEventHandler(_OnKeyUser2);
                    _devServer.KeyUser2Released     += new DeviceKeyEventHandler(_OnKeyUser2Released);
                    _devServer.KeyUser3             += new DeviceKeyEventHandler(_OnKeyUser3);
                    _devServer.KeyUser3Released     += new DeviceKeyEventHandler(_OnKeyUser3Released);
                    _devServer.KeyUser4             += new DeviceKeyEventHandler(_OnKeyUser4);
                    _devServer.KeyUser4Released     += new DeviceKeyEventHandler(_OnKeyUser4Released);

                    // The hold-to-run worker starts whenever a device server is present. It sleeps
                    // on _evntHold2Run until a key event, a start or Dispose signals it.
                    _bEndHold2Run                       = false;
                    _evntHold2RunThreadTerminated       = new System.Threading.ManualResetEvent(false);
                    _iKeyHold2RunPressedCounter         = 0;
                    _bKeyHold2RunStarted                = false;
                    // Created dormant, with Infinite due time and period. The worker arms it with
                    // a 700 ms period once a hold-to-run Start succeeds.
                    _pressedKeyHold2RunTimer            = new System.Threading.Timer(new System.Threading.TimerCallback(_KeyHold2RunTimerFunc), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    _evntHold2Run                       = new System.Threading.AutoResetEvent(false);
                    _hold2RunHandlerThread              = new System.Threading.Thread(new System.Threading.ThreadStart(_hold2RunHandler));
                    _hold2RunHandlerThread.Name         = "HoldToRun";
                    _hold2RunHandlerThread.Start();
                    // Only on PC simulation are the two hold-to-run keys wired directly. The flag
                    // records this so that exactly one of Dispose or the worker's cleanup removes
                    // the handlers.
                    if (DclBase.Platform == DevicePlatform.PC_SIMULATION) {
                        _bSubscribed4Hold2Run           = true;
                        _devServer.KeyHoldToRun1        += new DeviceKeyEventHandler(_OnKeyHold2Run);
                        _devServer.KeyHoldToRun2        += new DeviceKeyEventHandler(_OnKeyHold2Run);
                        _devServer.KeyHoldToRun1Released+= new DeviceKeyEventHandler(_OnKeyHold2RunReleased);
                        _devServer.KeyHoldToRun2Released+= new DeviceKeyEventHandler(_OnKeyHold2RunReleased);
                    }
                    // Key releases here send the prebuilt JOGGINGKEYS messages through the
                    // reflector and act on nothing locally.
                    if (DclBase.Platform == DevicePlatform.DE390) {
                        //YuMi shortcut keys
                        mechsMsg = new TafReflectionMessage("JOGGINGKEYS", "CHANGE_MECH", this);
                        coordMsg = new TafReflectionMessage("JOGGINGKEYS", "CHANGE_LR", this);
                        bladeMsg = new TafReflectionMessage("JOGGINGKEYS", "CHANGE_A12", this);
                        gridMsg = new TafReflectionMessage("JOGGINGKEYS", "CHANGE_INCREMENT", this);
                        _devServer.KeyMechsRelease           += new DeviceKeyEventHandler(OnKeyMechsRelease);
                        _devServer.KeyMotionModeLRRelease    += new DeviceKeyEventHandler(OnKeyMotionModeLRRelease);
                        _devServer.KeyMotionModeA12Release   += new DeviceKeyEventHandler(OnKeyMotionModeA12Release);
                        _devServer.KeyIncrementRelease       += new DeviceKeyEventHandler(OnKeyIncrementRelease);
                        
                    }

                }

                // register to the controller object
                if (dclController == null) {
                    NetTrace.Write("[TpsExecute]: Dcl.Controller instance is null\n");
                }
                else {
                    _dclController = dclController;
                    // State changes drive regain reset and the motors-on wait; operating mode
                    // changes close dialogs and launch the mode's view.
                    _dclController.StateChange += new Controller.StateChangeHandler(_OnStateChanged);
                    _dclController.OperatingModeChange += new Controller.OperatingModeChangeHandler(_onOperatingModeChanged);
                }
                // No code shown changes this afterwards.
                _startCheck = StartCheck.NONE;

                // register to the rapid object
                if (dclRapid == null) {
                    NetTrace.Write("[TpsExecute]: Dcl.Rapid instance is null\n");
                }
                else {
                    _dclRapid = dclRapid;
                    // Sets the shared execution mode to CONTINUE at startup. _OnForward reads this
                    // static value when choosing its mode.
                    Rapid.ExecutionMode = ExecutionMode.CONTINUE;

                    if (DclBase.Platform == DevicePlatform.PC_SIMULATION) {
                        // Rapid hold-to-run notifications, which open or close the hold-to-run
                        // box, are used only on PC simulation.
                        _dclRapid.HoldToRunChange += new Rapid.HoldToRunChangeHandler(_onHold2RunChanged);
                    }
                }

                // register to the Tpx events
                _dclTpx = new Tpx();
                _dclTpx.TpxSimEvent += new Tpx.TpxSimEventHandler(DclSimulateEvent);

                // register so that this control can receive taf messages
                TafReflector.SubscribeCategory(this, new TafReflectorEventHandler(TafReflector_TafReflectorMessage), new string[] { 
				    "TpsExecute"}
                    );

                // creates a handle for TpsExecute control
                if (Environment.OSVersion.Platform != PlatformID.WinCE) {
                    System.Reflection.MethodInfo m = this.GetType().GetMethod("CreateControl");
                    if(m != null) m.Invoke(this, null); 
                }
                //YuMi MotorOn related DCL IO signals.
                _dclIO = new IOSystem();
            }
            catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "TpsExecute", ge);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "TpsExecute", e);
            }
        }

        #region YuMi Shortcut Events
        /// <summary>
        /// Each of the four DE390 release handlers forwards one prebuilt reflector message; the
        /// receivers decide what the change does.
        /// </summary>
        private void OnKeyMechsRelease() {
            try {
                TafReflector.SendTafReflectorMessage(mechsMsg);
            }
            catch (GeneralException ex) {
                ExceptionHelp.ReThrowException(this, "OnKeyMechsRelease", ex);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "OnKeyMechsRelease", e);
            }
        }

        private void OnKeyMotionModeLRRelease() {
            try {
                TafReflector.SendTafReflectorMessage(coordMsg);
            }
            catch (GeneralException ex) {
                ExceptionHelp.ReThrowException(this, "OnKeyMotionModeLRRelease", ex);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "OnKeyMotionModeLRRelease", e);
            }
        }
        private void OnKeyMotionModeA12Release() {
            try {
                TafReflector.SendTafReflectorMessage(bladeMsg);
            }
            catch (GeneralException ex) {
                ExceptionHelp.ReThrowException(this, "OnKeyMotionModeA12Release", ex);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "OnKeyMotionModeA12Release", e);
            }
        }

        private void OnKeyIncrementRelease() {
            try {
                TafReflector.SendTafReflectorMessage(gridMsg);
            }
            catch (GeneralException ex) {
                ExceptionHelp.ReThrowException(this, "OnKeyIncrementRelease", ex);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "OnKeyIncrementRelease", e);
            }
        }
        #endregion
        /// <summary>
        /// Enables view launching for the rest of the control's life and immediately launches the
        /// view configured for the controller's current mode. UNDEFINED makes
        /// _launchAppOnOpModeChange read the mode itself.
        /// </summary>
        public void AutoStartViews() {
            try {
                _readyToLaunchApp = true;
                
                _launchAppOnOpModeChange(Controller.OperatingModeType.UNDEFINED);
            }
            catch (Exception ex) {
                ExceptionHelp.HandleException(this, "TpsExecute", ex);
            }
        }
        /// <summary>
        /// The order matters. The Invoke gate closes first, then key events are removed so no new
        /// hold-to-run work arrives. Next the worker is told to end and waited for, and only then
        /// is its timer disposed. Controller, Rapid, Tpx and reflector subscriptions are removed
        /// last.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                if (!this.IsDisposed) {
                    if (disposing) {
                        // With _active false, _onOperatingModeChanged stops marshalling mode
                        // changes while teardown runs.
                        _active = false;

                        if (_devServer != null) {
                            _devServer.KeyStart             -= new DeviceKeyEventHandler(_OnPlay);
                            _devServer.KeyStop              -= new DeviceKeyEventHandler(_OnStop);
                            _devServer.KeyForward           -= new DeviceKeyEventHandler(_OnForward);
                            _devServer.KeyBackward          -= new DeviceKeyEventHandler(_OnBackward);

                            if (DclBase.Platform == DevicePlatform.DE380 || DclBase.Platform == DevicePlatform.DE390) {
                                _devServer.KeyStartRelease      -= new DeviceKeyEventHandler(_OnPlayRelease);
                                _devServer.KeyForwardReleased   -= new DeviceKeyEventHandler(_OnForwardRelease);
                                _devServer.KeyBackwardReleased  -= new DeviceKeyEventHandler(_OnBackwardRelease);
                            }
                            if (DclBase.Platform == DevicePlatform.DE390) {
                                
                                _devServer.KeyMechsRelease -= new DeviceKeyEventHandler(OnKeyMechsRelease);
                                _devServer.KeyMotionModeLRRelease -= new DeviceKeyEventHandler(OnKeyMotionModeLRRelease);
                                _devServer.KeyMotionModeA12Release -= new DeviceKeyEventHandler(OnKeyMotionModeA12Release);
                                _devServer.KeyIncrementRelease -= new DeviceKeyEventHandler(OnKeyIncrementRelease);
                            }
                            _devServer.KeyUser1         -= new DeviceKeyEventHandler(_OnKeyUser1);
                            _devServer.KeyUser1Released -= new DeviceKeyEventHandler(_OnKeyUser1Released);
                            _devServer.KeyUser2         -= new DeviceKeyEventHandler(_OnKeyUser2);
                            _devServer.KeyUser2Released -= new DeviceKeyEventHandler(_OnKeyUser2Released);
                            _devServer.KeyUser3         -= new DeviceKeyEventHandler(_OnKeyUser3);
                            _devServer.KeyUser3Released -= new DeviceKeyEventHandler(_OnKeyUser3Released);
                            _devServer.KeyUser4         -= new DeviceKeyEventHandler(_OnKeyUser4);
                            _devServer.KeyUser4Released -= new DeviceKeyEventHandler(_OnKeyUser4Released);
                            // This lock block closes before the WaitOne below. The worker's
                            // cleanup takes the same lock, and holding it while waiting would
                            // block both threads.
                            lock (this) {
                                if (_bSubscribed4Hold2Run) {
                                    _bSubscribed4Hold2Run = false;
                                    _devServer.KeyHoldToRun1Released-= new DeviceKeyEventHandler(_OnKeyHold2RunReleased);
                                    _devServer.KeyHoldToRun2Released-= new DeviceKeyEventHandler(_OnKeyHold2RunReleased);
                                    _devServer.KeyHoldToRun1        -= new DeviceKeyEventHandler(_OnKeyHold2Run);
                                    _devServer.KeyHoldToRun2        -= new DeviceKeyEventHandler(_OnKeyHold2Run);
                                }
                            }
                        }
                        // The flag is set before the event so that the worker, once woken, sees
                        // it, sends one final Stop and leaves its loop.
                        if (_evntHold2Run != null) {
                            _bEndHold2Run= true;
                            _evntHold2Run.Set();
                        }
                        // Wait for thread to complete before final shutdown.
                        if (_evntHold2RunThreadTerminated != null) {
                            _evntHold2RunThreadTerminated.WaitOne();
                        }
                        // Disposed after the worker has ended, so the worker never calls Change on
                        // a disposed timer.
                        if (_pressedKeyHold2RunTimer != null) {
                            _pressedKeyHold2RunTimer.Dispose();
                        }
                        NetTrace.Write("[TpsExecute]::Dispose. Hold2run disposed\n");

                        if (_dclController != null) {
                            _dclController.StateChange -= new Controller.StateChangeHandler(_OnStateChanged);
                            _dclController.OperatingModeChange -= new Controller.OperatingModeChangeHandler(_onOperatingModeChanged);
                        }
                        if (_dclRapid != null) {
                            // Removed whenever Rapid is present, even though it is added only on
                            // PC simulation; removing an unsubscribed handler leaves the event as
                            // it is.
                            _dclRapid.HoldToRunChange -= new Rapid.HoldToRunChangeHandler(_onHold2RunChanged);
                        }
                        if (_progKeys != null) {
                            _progKeys.Dispose();
                        }
                        if (_dclTpx != null) {
                            _dclTpx.TpxSimEvent -= new Tpx.TpxSimEventHandler(DclSimulateEvent);
                            _dclTpx.Dispose();
                        }
                        TafReflector.UnsubscribeCategory(this, new TafReflectorEventHandler(TafReflector_TafReflectorMessage), new string[] { 
                            "TpsExecute"
                            }
						);
                    }
                    base.Dispose(disposing);
                }
            }
            catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "Dispose", ge);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "Dispose", e);
            }
        }
        #endregion

        #region *** TafReflector ***
        /// <summary>
        /// Starts a CYCLE run on "START". On DE380 and DE390 in MANUAL the message does nothing, so
        /// there starts come only from the device keys. opMode is passed already resolved, so
        /// _StartExecute skips its own mode read.
        /// </summary>
        private void TafReflector_TafReflectorMessage(object sender, TafReflectionMessage e)
        {
            try
            {
                if (e.Category == "TpsExecute")
                {
                    if (e.Message == "START")
                    {
                        Controller.OperatingModeType opMode = _dclController.OperatingMode;
                        if ((DclBase.Platform == DevicePlatform.DE380 || DclBase.Platform == DevicePlatform.DE390) && opMode == Controller.OperatingModeType.MANUAL)
                        {
                        }
                        else
                        {
                            _StartExecute(ExecutionMode.CYCLE, ref opMode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "TafReflector_TafReflectorMessage", ex);
            }
        }
        #endregion
        
        /// <summary>
        /// DE380 and DE390 are the only platforms that can return true; on PC_SIMULATION the result
        /// is false in every mode. Example: on DE390 with HoldToRunInManualMode true,
        /// MANUAL_REDUCE_SPEED gives true, and with it false only MANUAL does.
        /// </summary>
        private bool IsHoldToRunActive(Controller.OperatingModeType mode) {
            bool valid = false;
            if (HoldToRunInManualMode)
                valid = (mode == Controller.OperatingModeType.MANUAL || mode == Controller.OperatingModeType.MANUAL_REDUCE_SPEED);
            else
                valid = (mode == Controller.OperatingModeType.MANUAL);
            if (DclBase.Platform == DevicePlatform.DE380 || DclBase.Platform == DevicePlatform.DE390) {
                return valid;
            }

            return false;
        }
        #region *** Message Box Decisions ***

        // The simulation dialog text is like IL or RAPID.. trim it to fit on 
        // screen. It looks like a start-of-line character '\n' is appended at
        // text begin.
        private string _trimSimMsgToMsgBox(string text) {
            // The text is cut from the start up to, but not including, its first newline. Text of
            // 40 characters or less after that cut is returned whole by the final return below.
            try {
                int maxLength = 40;
                string[] instrRows = null;
                StringBuilder result = new StringBuilder();
                string instruction = text.Remove(0, text.IndexOf("\n"));

                if (instruction.Length > maxLength) {
                    int length = 0;
                    string splitStr = ",";
                    string splitLine = "\\";
                    string[] line = null;
                    
                    // Comma-separated pieces are each split again on backslashes. A comma is put
                    // back on every piece except one ending in ';', so arguments keep their
                    // separators.
                    instrRows = instruction.Split(splitStr.ToCharArray());
                    foreach (string item in instrRows) {
                        string row = item;
                        if (!item.EndsWith(";")) { row += ","; }
                        
                        line = row.Split(splitLine.ToCharArray());
                        
                        foreach (string seg in line) {
                            // The +1 reserves room for the backslash that may follow the segment.
                            // Example: with length 35 and a six-character segment "v1000,", 35+6+1
                            // = 42 exceeds 40, so a line break is inserted, length restarts at 0
                            // and then becomes 6.
                            if ((length + seg.Length + 1) > maxLength) {
                                // A backslash left at the end of the current line is moved to the
                                // start of the new line, so an optional argument's marker stays
                                // with its name.
                                if (result.ToString().EndsWith("\\")) {
                                    result.Remove(result.Length - 1, 1);
                                    result.Append("\n\\");
                                } else {
                                    result.Append("\n");
                                }
                                length = 0;
                            }
                            result.Append(seg);
                            // Segments that came from a backslash split get their backslash back,
                            // and it counts one character toward the line length.
                            if (!seg.EndsWith(",") && !seg.EndsWith(";")) { result.Append("\\"); length++; }
                            length += seg.Length;
                        }
                    }
                    result.Append("\n");
                    return result.ToString();
                }
            }
            catch (Exception ex) {
                ExceptionHelp.GenerateException(this, "_trimSimMsgToMsgBox", ex);
            }
            // Reached both for short text and after a failure in the splitting above, which has
            // already been reported through GenerateException.
            return text.Remove(0, text.IndexOf("\n"));
        }
        /// <summary>
        /// Each case opens its dialog only if its tracking field is null, so the same kind is never
        /// opened twice while one is tracked. The two regain variants share _msgBoxRegain and the
        /// same close handler.
        /// </summary>
        private void _launchMessageBox(Modes mode) {
            try {
                switch (mode) {
                    // Regain without a clear choice offers OK and Cancel only; OK sets
                    // REGAIN_FORCED in MsgBoxRegainRequest_Closed.
                    case Modes.RegainRequestNoClear:
                        if (_msgBoxRegain == null) {
                            string[] buttonsBoxRegain = { _tpsRM.GetString("COMMON_TXT_OK"), _tpsRM.GetString("COMMON_TXT_CANCEL") };
                            GTPUMessageBox.Show(null, new MessageBoxEventHandler(MsgBoxRegainRequest_Closed)
                                                            , _tpsRM.GetString("VIEWRCO_TXT_REGAINMSG"), _tpsRM.GetString("VIEWRCO_TXT_REGAINMSGTITLE")
                                                            , _tpsRM.GetImage("tpu-information32.png")
                                                            , buttonsBoxRegain, out _msgBoxRegain);
                        }
                        break;
                    // Offers Yes, No and Cancel. No leads to a second dialog that chooses between
                    // forced regain with or without clear.
                    case Modes.RegainRequest:
                        if (_msgBoxRegain == null) {
                            string[] buttonsBoxRegain = { _tpsRM.GetString("COMMON_TXT_YES"), _tpsRM.GetString("COMMON_TXT_NO"), _tpsRM.GetString("COMMON_TXT_CANCEL") };
                            GTPUMessageBox.Show(null, new MessageBoxEventHandler(MsgBoxRegainRequest_Closed)
                                                            , _tpsRM.GetString("VIEWRCO_TXT_REGAINMSG2"), _tpsRM.GetString("VIEWRCO_TXT_REGAINMSGTITLE")
                                                            , _tpsRM.GetImage("tpu-information32.png")
                                                            , buttonsBoxRegain, out _msgBoxRegain);
                        }
                        break;
                    // No buttons and no close handler. This box is closed by _closeMsg when Rapid
                    // reports that hold-to-run is no longer started.
                    case Modes.Hold2Run:
                        if (_msgBoxHold2Run == null) {
                            GTPUMessageBox.Show(null, null
                                                            , _tpsRM.GetString("VIEWRCO_TXT_H2RMSG"), _tpsRM.GetString("VIEWRCO_TXT_H2RCAPTION")
                                                            , _tpsRM.GetImage("tpu-information32.png")
                                                            , null, out _msgBoxHold2Run);
                        }
                        break;
                    // Shown through the overload without an out parameter, with OK only and no
                    // close handler.
                    case Modes.PathRemain:
                        if (_msgBoxPathRemain == null) {
                            GTPUMessageBox.Show(null, null
                                                            , _tpsRM.GetString("VIEWRCO_TXT_PATHREMAINMSG"), _tpsRM.GetString("VIEWRCO_TXT_PATHREMAINTITLE")
                                                            , MessageBoxIcon.Warning
                                                            , MessageBoxButtons.OK);
                        }
                        break;
                    // Needs a stored simulation event. Its text is wrapped to 40-character lines
                    // and its task number is resolved to a name before both are formatted into the
                    // message.
                    case Modes.SimulateInstruction:
                        if (_msgBoxSimulate == null && _latestSimulationEvent != null) {
                            string message = _trimSimMsgToMsgBox(_latestSimulationEvent.Text);
                            string taskName = GetTaskName(_latestSimulationEvent.TaskNumber, _dclRapid.Tasks);
                            string msgInfo = String.Format(_tpsRM.GetString("VIEWRCO_TXT_SIMINSTRMSG"), message, taskName);
                            string title = _tpsRM.GetString("VIEWRCO_TXT_SIMINSTRTITLE");
                            string[] buttons = { _tpsRM.GetString("COMMON_TXT_YES"), _tpsRM.GetString("COMMON_TXT_NO") };
                            GTPUMessageBox.Show(null, new MessageBoxEventHandler(MsgBoxSimulate_Closed)
                                                            , msgInfo, title
                                                            , _tpsRM.GetImage("tpu-information32.png")
                                                            , buttons, out _msgBoxSimulate);
                        }
                        break;
                }
            } catch (Exception ex) {
                ExceptionHelp.GenerateException(this, "_launchMessageBox", ex);
            }
        }
        /// <summary>
        /// id is parsed as an integer and compared with each task's Number, found through the name
        /// in its TaskInfo. The first match wins, and "&lt;Unknown&gt;" is returned when no task
        /// matches or the array is empty.
        /// </summary>
        private string GetTaskName(string id, TaskInfo[] tasks) {
            string taskName = "<Unknown>";
            int taskId = Convert.ToInt32(id);
            Task task;
            
            foreach (TaskInfo tInfo in tasks) {
                task = Rapid.GetTaskReference(tInfo.Name);
                if (task != null && task.Number == taskId) {
                    taskName = task.Name;
                    break;
                }
            }
            return taskName;
        }

        /// <summary>
        /// Closes every tracked dialog through the site's dialog interface, using the container
        /// context of the parent control. Each handle is then disposed and nulled, so later
        /// _launchMessageBox calls may open a new one.
        /// </summary>
        private void _closeMessageBox() {
            try {
                _itafSite.GetContainerContext(_parent, out _tacContainerContext);
                Object eventArgs;
                if (_msgBoxHold2Run != null) {
                    ((ITafTPDialogSite)_itafSite).CloseDialog(ref _tacContainerContext, _msgBoxHold2Run, out eventArgs);
                    _msgBoxHold2Run.Dispose();
                    _msgBoxHold2Run = null;
                }
                if (_msgBoxRegain != null) {
                    ((ITafTPDialogSite)_itafSite).CloseDialog(ref _tacContainerContext, _msgBoxRegain, out eventArgs);
                    _msgBoxRegain.Dispose();
                    _msgBoxRegain = null;
                }
                if (_msgBoxSimulate != null) {
                    ((ITafTPDialogSite)_itafSite).CloseDialog(ref _tacContainerContext, _msgBoxSimulate, out eventArgs);
                    _msgBoxSimulate.Dispose();
                    _msgBoxSimulate = null;
                }
                if (_msgBoxPathRemain != null) {
                    ((ITafTPDialogSite)_itafSite).CloseDialog(ref _tacContainerContext, _msgBoxPathRemain, out eventArgs);
                    _msgBoxPathRemain.Dispose();
                    _msgBoxPathRemain = null;
                }
            } catch (Exception ex) {
                ExceptionHelp.GenerateException(this, "_closeMessageBox", ex);
            }
        }
        /// <summary>
        /// With warn-at-start off, every start is allowed. With it on, ReadyToExecute is set to
        /// true and sent as the message data to "WARN_AT_START" receivers, then read back, so a
        /// receiver that clears it on the shared object stops the start.
        /// </summary>
        private bool _clientsReadyToExecute() {
            try {
                if (WarnAtStartProperties.WarnAtStart) {
                    if (_startMsg == null) {
                        _startMsg = new StartMessage(true, WarnAtStartProperties.ButtonCursorVisible);
                    }
                    _startMsg.ReadyToExecute = true;
                    TafReflector.SendTafReflectorMessage(new TafReflectionMessage("WARN_AT_START", "EDITOR_READY_TO_EXECUTE", this) { Data = _startMsg });

                    return _startMsg.ReadyToExecute;
                }
            } catch (GeneralException ex) {
                ExceptionHelp.ReThrowException(this, "_clientsReadyToExecute", ex);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_clientsReadyToExecute", e);
            }
            // Also reached when a non-GeneralException was caught and reported, so such a failure
            // lets the start proceed.
            return true;
        }
        /// <summary>
        /// Returns true when no task is active, and then opens the no-tasks dialog on the UI thread
        /// unless it is already shown. The flag is set inside _OnNoTasksWindow, not here.
        /// </summary>
        private bool ShowNoTaskMsg() {
            bool bret = false;
            if ((bret = !_ActiveTasks()) && !_OnNoTasksWindowDialogShown)
                Invoke(
                    new EventHandler(_OnNoTasksWindow)
                 , new object[] { null, EventArgs.Empty }
                  );
            return bret;

        }
        // yumi MotorOn code
        private void YuMiMotorOn() {
            try {
                IOSignalState ios = new IOSignalState();
                // In AUTOMATIC only VP_MOTOPB is raised. In other modes VP_ENABLE is raised as
                // well. Each signal is written to 1 only when it reads 0, and a missing signal is
                // skipped.
                if (_dclController.OperatingMode == Controller.OperatingModeType.AUTOMATIC) {
                    if (_dclIO != null && _dclIO.Ios_VP_MOTOPB != null) {
                        _dclIO.ReadSignal(_dclIO.Ios_VP_MOTOPB, out ios);
                        if (ios.Value == 0) {
                            _dclIO.WriteSignal(_dclIO.Ios_VP_MOTOPB, 1);
                        }
                    }
                } else {
                    if (_dclIO != null && _dclIO.Ios_VP_MOTOPB != null) {
                        _dclIO.ReadSignal(_dclIO.Ios_VP_MOTOPB, out ios);
                        if (ios.Value == 0) {
                            _dclIO.WriteSignal(_dclIO.Ios_VP_MOTOPB, 1);
                        }
                    }
                    if (_dclIO != null && _dclIO.Ios_VP_ENABLE != null) {
                        _dclIO.ReadSignal(_dclIO.Ios_VP_ENABLE, out ios);
                        if (ios.Value == 0) {
                            _dclIO.WriteSignal(_dclIO.Ios_VP_ENABLE, 1);
                        }
                    }
                }
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "MotorOnForYuMi", e);
            }
        }
        /// <summary>
        /// Runs only on soft-safety controllers that are in neither MOTORS_ON nor EMERGENCY_STOP.
        /// It then writes the motors-on signals and blocks the caller until the controller reports
        /// MOTORS_ON or about 2 s pass (200 polls × 10 ms).
        /// </summary>
        private void ProcessMotorOnYuMi() {
            if (!Controller.IsSoftSafety) {
                return;
            }
            if (_dclController.State == Controller.StateType.MOTORS_ON)
                return;
            if (_dclController.State == Controller.StateType.EMERGENCY_STOP)
                return;
            // The flag is cleared before the signals are written, so only a MOTORS_ON event that
            // arrives after this call can end the wait.
            bMotorOn = false;
            YuMiMotorOn();
            int iCount = 0;
            do {
                System.Threading.Thread.Sleep(10);
                if (bMotorOn)
                    return;
                iCount++;    
            } while (iCount != 200);
        }

        /// <summary>
        /// Returns true once the start thread has been launched. This does not mean the program is
        /// running: failures found later show dialogs instead. opMode is passed by ref so that
        /// callers passing UNDEFINED get back the mode used, for StartHold2Run.
        /// </summary>
        private bool _StartExecute(ExecutionMode exeMode, ref Controller.OperatingModeType opMode) {
            System.Threading.Thread thr = null;
            bool bret = false;
            try {
                // start the checking process
                if (_clientsReadyToExecute()){
                    if (opMode == Controller.OperatingModeType.UNDEFINED)
                        opMode = _dclController.OperatingMode;
                    // In AUTOMATIC only the active-task check applies. In every other mode the
                    // current application must be one of the configured test views before the task
                    // check.
                    if (opMode == Controller.OperatingModeType.AUTOMATIC) {
                        if (ShowNoTaskMsg())
                            return false;
                    }else {
                    
                        // Any one of the comma-separated names from AdditionalTestView/TestView
                        // that matches the current application passes the check; the loop does not
                        // stop at the first match.
                        string[] testViews      = _GetAdditionalTestViews();
                        bool testFlag           = false;
                        for(int i=0;i<testViews.Length;i++) {
                            if(_itafSite.IsCurrentApp_A_TestApp(testViews[i])){
                                testFlag = true;
                            }
                        }
                        if(!testFlag){
                            if(!_OnNoTestWindowDialogShown)
                                Invoke(new EventHandler(_OnNoTestWindow), new object[] { null, new EventArgs() });
                            return false;
                        }
                        if (ShowNoTaskMsg())
                            return false;
                        // A start in full-speed MANUAL always requests forced regain.
                        // MANUAL_REDUCE_SPEED keeps whatever a regain dialog chose earlier.
                        if (opMode == Controller.OperatingModeType.MANUAL) {
                            _regainmode = RegainMode.REGAIN_FORCED;
                        }
                    }
                    // In manual modes the task panel level setting, which defaults to
                    // "OnlyNormalTasks", is first pushed to the device server. That level then
                    // decides whether the start uses the panel's task selection or the settings.
                    // AUTOMATIC always uses settings.
                    if (opMode != Controller.OperatingModeType.AUTOMATIC) {
                        TpsFPSystemSettings fpSettings = new TpsFPSystemSettings(string.Empty);
                        string level = fpSettings.GetProperty("TaskPanelSettings", "level");
                        if (level == null) level = "OnlyNormalTasks";
                        
                        _devServer.SetTPSetting(level);
                        if(level == TaskPanelSetting.OnlyNormalTasks.ToString())
                            _startTasks = RobUseTSPState.FROM_TSP;
                        else
                            _startTasks = RobUseTSPState.FROM_SETTINGS;
                    } else {
                        _startTasks = RobUseTSPState.FROM_SETTINGS;
                    }

                    // May block this thread for up to about 2 s while motors are switched on; see
                    // ProcessMotorOnYuMi.
                    ProcessMotorOnYuMi();

                    ReturnCodeRobAPI execErrorCode = ReturnCodeRobAPI.RRC_OK;
                    // Coordinates who opens the prompt. The start thread writes 1 when Rapid.Start
                    // has finished, and this method writes 2 after its 200 ms wait. Whichever side
                    // reads the other's value acts on the result.
                    int handoff = 0;
                    try {
                        // Mastership of RobAPI is held only around the Start call and released in
                        // finally if it was obtained. The listed start errors are kept in
                        // execErrorCode for a dialog, and any other error goes to HandleException.
                        System.Threading.ThreadStart runStart = () => {
                            try {
                                bool requested = false;
                                try {
                                    _dclController.RequestMaster(MastershipResource.RobAPI);
                                    requested = true;
                                    // A successful call overwrites the static result; after a
                                    // failure, the STARTED preset from below remains.
                                    result = _dclRapid.Start(_regainmode, _startCheck, _startTasks, exeMode);
                                } catch(GeneralException ex) {
                                    ReturnCodeRobAPI code = (ReturnCodeRobAPI)ex.HResult;
                                    // common exceptions to handle
                                    if (code == ReturnCodeRobAPI.E_MASTERSHIPNOTINITIALIZED || code == ReturnCodeRobAPI.E_NOTAPPLICABLE
                                       || code == ReturnCodeRobAPI.E_RAPID_UNDEFSYM || code == ReturnCodeRobAPI.E_ACCESS_DENIED
                                       || code == ReturnCodeRobAPI.E_RAPID_OUTPUT || code == ReturnCodeRobAPI.E_RAPID_FRC
                                       || code == ReturnCodeRobAPI.E_RAPID_RECURSIVE || code == ReturnCodeRobAPI.E_RAPID_DUPLSYM
                                       || code == ReturnCodeRobAPI.E_RAPID_ARGMISSED || code == ReturnCodeRobAPI.E_RAPID_UNDEFREF
                                       || code == ReturnCodeRobAPI.E_RAPID_UNSAFE || code == ReturnCodeRobAPI.E_ILLEGAL_CHANGE
                                       || code == ReturnCodeRobAPI.E_ILLEGAL_REGAIN || code == ReturnCodeRobAPI.E_RAPID_SYNTAX_ERROR
                                       || code == ReturnCodeRobAPI.E_RAPID_AMBIG_CALL || code == ReturnCodeRobAPI.E_RAPID_PNAME
                                       || code == ReturnCodeRobAPI.E_EXECUTION_SCOPE || code == ReturnCodeRobAPI.E_RAPID_QUOTA
                                       || code == ReturnCodeRobAPI.E_OP_NOT_ALLOWED) {
                                        
                                        execErrorCode = code;
                                    }
                                    else
                                        ExceptionHelp.HandleException(this, "_StartExecute", ex);
                                } catch(Exception e) {
                                    ExceptionHelp.HandleException(this, "_StartExcecute", e);
                                }
                                finally {
                                    if (requested)
                                        _dclController.ReleaseMaster(MastershipResource.RobAPI);
                                    // Regain mode is reset here as well, so a forced regain is
                                    // used for one start only, whichever path ends first.
                                    _regainmode = RegainMode.NO_REGAIN;
                                }
                                // A start that returns after the 200 ms read opens its own prompt.
                                if (System.Threading.Interlocked.Exchange(ref handoff, 1) == 2 && execErrorCode == ReturnCodeRobAPI.RRC_OK && result != StartResult.STARTED)
                                    Invoke(new EventHandler(_showMsg), new object[] { result == StartResult.STARTED_REGAIN ? Modes.RegainRequest : result == StartResult.STARTED_REGAIN_NO_CLEAR ? Modes.RegainRequestNoClear : Modes.PathRemain, new EventArgs() });

                                // Errors are always shown from the thread, whichever side won the
                                // handoff. A box that is already open keeps a second one from
                                // appearing.
                                if (execErrorCode != ReturnCodeRobAPI.RRC_OK) {
                                    Invoke(new EventHandler(_showErrorMsg), new object[] { execErrorCode, EventArgs.Empty });
                                    return;
                                }
                            } catch (Exception e) {
                                ExceptionHelp.HandleException(this, "_StartExcecute", e);
                            }
                        };
                        // Preset so that a read before Rapid.Start returns sees STARTED and not
                        // the previous start's value.
                        result = StartResult.STARTED;
                        thr = new System.Threading.Thread(runStart);
                        thr.IsBackground = true;
                        thr.Start();
                        bret = true;
                    } catch (GeneralException ex) {
                        ExceptionHelp.GenerateException(this, "_StartExecute", ex);
                    }
                    if (thr != null) {
                        // Waits 200 ms, then reads the shared static result. On a regain or
                        // out-of-path result it joins the thread so the prompt is based on the
                        // final outcome. If Start has not returned within 200 ms, the thread
                        // opens the prompt itself when it does.
                        System.Threading.Thread.Sleep(200);
                        // Example: Start returns STARTED_REGAIN after 50 ms, so this read gets 1
                        // and the code below joins and opens the regain prompt. If Start takes 500
                        // ms, this read gets 0, the method returns true at once, and the thread
                        // opens the prompt when Start returns.
                        if (System.Threading.Interlocked.Exchange(ref handoff, 2) == 0)
                            return bret;
                        // Joining here returns quickly, because the handoff already showed the
                        // thread finished Start; it makes sure the thread's work is complete
                        // before the result is used.
                        if (result == StartResult.STARTED_REGAIN)
                            thr.Join();
                        if (result == StartResult.STARTED_OUT_OF_PATH)
                            thr.Join();
                        if (result == StartResult.STARTED_REGAIN_NO_CLEAR)
                            thr.Join();
                    }
                    _regainmode = RegainMode.NO_REGAIN;

                    // Chooses at most one dialog, and an error takes precedence over any regain or
                    // path result.
                    if (execErrorCode != ReturnCodeRobAPI.RRC_OK) {
                        Invoke(new EventHandler(_showErrorMsg), new object[] { execErrorCode, EventArgs.Empty });
                    }
                    else if (result == StartResult.STARTED_REGAIN) {
                        Invoke(new EventHandler(_showMsg), new object[] { Modes.RegainRequest, new EventArgs() });
                    }
                    else if (result == StartResult.STARTED_REGAIN_NO_CLEAR) {
                        Invoke(new EventHandler(_showMsg), new object[] { Modes.RegainRequestNoClear, new EventArgs() });
                    }
                    else if (result == StartResult.STARTED_OUT_OF_PATH) {
                        Invoke(new EventHandler(_showMsg), new object[] { Modes.PathRemain, new EventArgs() });
                    }
                    else {
                        _regainmode = RegainMode.NO_REGAIN;
                    }
                }
            }
            catch (GeneralException gex) {
                // Reached for a GeneralException thrown outside the start thread, for example by
                // the checks above. Its HResult is shown as a start error, and it is traced unless
                // it is E_MASTERSHIPNOTINITIALIZED.
                Invoke(new EventHandler(_showErrorMsg), new object[] { (ReturnCodeRobAPI)gex.HResult, EventArgs.Empty });
                if ((int)ReturnCodeRobAPI.E_MASTERSHIPNOTINITIALIZED != gex.HResult)
                    ExceptionHelp.TraceUnhandledSystemExceptions(this, "_StartExcecute", gex);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_StartExcecute", e);
            }
            finally {
                // Whatever path is taken, the next start begins with NO_REGAIN unless a regain
                // dialog or a MANUAL start sets it again.
                _regainmode = RegainMode.NO_REGAIN;
            }
            return bret;
        }
        /// <summary>
        /// Splits the AdditionalTestView/TestView setting on commas with no trimming, so the names
        /// must match exactly. Returns null if reading or splitting throws a non-GeneralException.
        /// </summary>
        private string[] _GetAdditionalTestViews() {
            string addTestViewsStr = string.Empty;
            string[] addTestViews = null;
            try {
                addTestViewsStr = _tpsFPSystemSettings.GetProperty("AdditionalTestView", "TestView");
                addTestViews = addTestViewsStr.Split(new char[] { ',' });
            }
            catch (GeneralException ex) {
                ExceptionHelp.ReThrowException(this, "_GetAdditionalTestViews", ex);
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_GetAdditionalTestViews", e);
            }
            return addTestViews;
        }

        /// <summary>
        /// True as soon as one task panel item is ACTIVE. An empty panel, or a failure that is
        /// reported, gives false.
        /// </summary>
        private bool _ActiveTasks() {
            bool bret = false;
            try {
                Rapid.TaskPanelItem[] taskPanelItems = _dclRapid.GetTaskPanel();
                foreach (Rapid.TaskPanelItem taskPanelItem in taskPanelItems) {
                    if (taskPanelItem.State == TaskSelectionState.ACTIVE) {
                        bret = true;
                        break;
                    }
                }
            }
            catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_ActiveTasks", e);
            }
            return bret;
        }



        /// <summary>
        /// Runs on the UI thread through Invoke. The flag is checked again here because callers
        /// test it before Invoke, and two starts can both pass that test.
        /// </summary>
        private void _OnNoTestWindow(object sender, EventArgs e) {
            try {
                if (!_OnNoTestWindowDialogShown) {
                    _OnNoTestWindowDialogShown = true;

                    GTPUMessageBox.Show(null, new MessageBoxEventHandler(_onNoTestWindowAnswer)
                                                , _tpsRM.GetString("COMMON_TXT_PPWARNINGMESSAGE"), _tpsRM.GetString("COMMON_TXT_PPWARNINGHEADER")
                                                , MessageBoxIcon.Information
                                                , MessageBoxButtons.OK);
                }
            } catch (Exception ex) {
                // Cleared on failure so that a later start can try to show the warning again.
                _OnNoTestWindowDialogShown = false;
                ExceptionHelp.HandleException(this, "_OnNoTestWindow", ex);
            }
        }
        /// <summary>
        /// Any answer re-enables the warning for the next refused start.
        /// </summary>
        private void _onNoTestWindowAnswer(object sender, MessageBoxEventArgs me) {
            _OnNoTestWindowDialogShown = false;
        }
        // No task mesage dialog open
        private void _OnNoTasksWindow(object sender, EventArgs e) {
            // Same single-instance pattern as _OnNoTestWindow, for the case with no active task.
            try {
                if (!_OnNoTasksWindowDialogShown) {
                    _OnNoTasksWindowDialogShown = true;

                    GTPUMessageBox.Show(null, new MessageBoxEventHandler(_onNoTasksWindowAnswer)
                                                , _tpsRM.GetString("COMMON_TXT_TASKWARNINGMESSAGE"), _tpsRM.GetString("COMMON_TXT_TASKWARNINGHEADER")
                                                , MessageBoxIcon.Information
                                                , MessageBoxButtons.OK);
                }
            } catch (Exception ex) {
                _OnNoTasksWindowDialogShown = false;
                ExceptionHelp.HandleException(this, "_OnNoTasksWindow", ex);
            }
        }
        private void _onNoTasksWindowAnswer(object sender, MessageBoxEventArgs me) {
            _OnNoTasksWindowDialogShown = false;
        }
        #endregion

        #region *** Dcl.Rapid.Tpx ***
        /// <summary>
        /// An InstructionName of "none" closes every tracked dialog. Any other instruction asks for
        /// the simulate dialog on the UI thread.
        /// </summary>
        private void DclSimulateEvent(object sender, Tpx.TpxSimEventArgs e) {
            try {
                if (e.InstructionName == "none") {
                    Invoke(new EventHandler(_closeMsg), new object[] { null, null });
                }
                else {
                    Invoke(new EventHandler(_dontShowMsgIfOneIsUp), new object[] { null, e });
                }
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "DclSimulateEvent", ex);
            }
        }
        #endregion
       
        #region *** eventhandlers ***

        /// <summary>
        /// Called with null arguments from simulation and hold-to-run events, where it only closes
        /// dialogs. With operating mode arguments, AUTOMATIC and MANUAL first launch the mode's
        /// view.
        /// </summary>
        private void _closeMsg(object sender, EventArgs e) {
            try {
                Controller.OperatingModeTypeArgs args = e as Controller.OperatingModeTypeArgs;
                if (args != null) {
                    if (args.OperatingMode == Controller.OperatingModeType.AUTOMATIC || args.OperatingMode == Controller.OperatingModeType.MANUAL) {
                        _launchAppOnOpModeChange(args.OperatingMode);
                    }
                }
                _closeMessageBox();
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_closeMsg", ex);
            }
        }
        /// <summary>
        /// Reads the view section for the mode from settings and launches that application's
        /// existing instance if both dll and type are set. A launch failure is written to the FP
        /// log and traced, and the wait cursor is restored in every case.
        /// </summary>
        private void _launchAppOnOpModeChange(Controller.OperatingModeType mode) {
            if (!_readyToLaunchApp)
                return;
            try {
                Cursor.Current = Cursors.WaitCursor;
                if (mode == Controller.OperatingModeType.UNDEFINED)
                    mode = _dclController.OperatingMode;
                TpsFPSystemSettings fpSettings = new TpsFPSystemSettings(string.Empty);

                // Everytime program terminates we launch appropriate view.
                string view = string.Empty;
                // In AUTOMATIC on a soft-safety controller no view is chosen, so nothing is
                // launched.
                if (mode == Controller.OperatingModeType.AUTOMATIC) {
                    if (!Controller.IsSoftSafety) {
                        view = "ViewInAuto";
                    }
                }
                else if (mode == Controller.OperatingModeType.MANUAL_REDUCE_SPEED) {
                    view = "ViewInManual";
                }
                else if (mode == Controller.OperatingModeType.MANUAL) {
                    view = "ViewInManFull";
                }
                if (view != string.Empty) {
                    string dll = fpSettings.GetProperty(view, "dll");
                    string type = fpSettings.GetProperty(view, "type");
                    // A missing or empty dll or type silently skips the launch.
                    if (dll != null && dll != string.Empty && type != null && type != string.Empty) {
                        TacLaunchInfo tacLaunchInfo = _itafSite.GetTacLaunchInfo(dll, type);
                        tacLaunchInfo.InitParam = null;
                        // Asks the site not to create a new instance, and passes no init data or
                        // parameters.
                        tacLaunchInfo.CreateNewInstance = false;
                        tacLaunchInfo.InitData = null;
                        try {
                            TacContainerContext launchedContext;
                            _itafSite.LaunchTPAppControl(ref tacLaunchInfo, out launchedContext);
                        }
                        catch (Exception launchEx) {
                            FPLog.Add(new FPLogMsg {
                                TitleResource = "STBEVT_TXT_STARTVIEWPRBLM",
                                Title = null,
                                DescriptionInfoResource = "STBEVT_TXT_ERRORCREATEOBJECT",
                                DescriptionInfo = type + " (" + dll + ")",
                                ExtendedInfoResource = "STBEVT_TXT_ADDTNFO",
                                ExtendedInfo = launchEx.ToString()
                            });
                            ExceptionHelp.TraceHandledSystemExceptions(this, "_launchAppOnOpModeChange", launchEx, new string[] { String.Format("Failed to launch {1} in dll {0}", dll, type) });
                        }
                    }
                }
            }
            catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_launchAppOnOpModeChange", ex);
            }
            finally {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// A simulation event that arrives while a simulate dialog is open is dropped and not
        /// stored, so the open dialog still answers the event it shows.
        /// </summary>
        private void _dontShowMsgIfOneIsUp(object sender, EventArgs e) {
            try {
                if (_msgBoxSimulate == null) {
                    _latestSimulationEvent = e as Tpx.TpxSimEventArgs;
                    _showMsg(Modes.SimulateInstruction, null);
                }
            }
            catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_dontShowMsgIfOneIsUp", ex);
            }
        }
        /// <summary>
        /// sender carries the boxed Modes value rather than an event source, as passed by the
        /// Invoke calls.
        /// </summary>
        private void _showMsg(object sender, EventArgs e) {
            try {
                _launchMessageBox((Modes)sender);
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_showMsg", ex);
            }
        }

        /// <summary>
        /// Maps the start error code to a message. Illegal change and illegal regain are not shown.
        /// Unlisted codes get the generic text. _errorMsgBoxShown allows only one error box until
        /// it is closed.
        /// </summary>
        private void _showErrorMsg(object errorCode, EventArgs e) {
            try {
                bool showErrorMsgBox = true;
                ReturnCodeRobAPI code = (ReturnCodeRobAPI)errorCode;

                string title = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORCAPTION");
                string message = string.Empty;
                switch (code) {
                    case ReturnCodeRobAPI.RRC_SYNTAX_ERROR:
                    case ReturnCodeRobAPI.E_RAPID_SYNTAX_ERROR:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG1");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_AMBIG_CALL:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG2");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_UNDEFSYM:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG3");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_RECURSIVE:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG4");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_DUPLSYM:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG5");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_ARGMISSED:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG6");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_UNDEFREF:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG7");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_UNSAFE:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG8");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_FRC:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG9");
                        break;
                    case ReturnCodeRobAPI.E_NOTAPPLICABLE:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG10");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_OUTPUT:
                    case ReturnCodeRobAPI.E_OP_NOT_ALLOWED:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG11");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_PNAME:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG12");
                        break;
                    case ReturnCodeRobAPI.E_EXECUTION_SCOPE:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG13");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_CHECKSUM:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG14");
                        break;
                    case ReturnCodeRobAPI.E_RAPID_QUOTA:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG15");
                        break;
                    case ReturnCodeRobAPI.E_ILLEGAL_CHANGE:
                    case ReturnCodeRobAPI.E_ILLEGAL_REGAIN:
                        showErrorMsgBox = false;
                        break;
                    case ReturnCodeRobAPI.E_ACCESS_DENIED:
                        message = _tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG");
                        break;
                    case ReturnCodeRobAPI.E_RESTRICTED_IN_AUTO:
                        message = _tpsRM.GetString("COMMON_TXT_RESTRICTEDINAUTO_MSG");
                        break;
                    default:
                        message = _tpsRM.GetString("CTRLEXEC_TXT_STARTERRORMSG11");
                        break;
                }
                // Illegal change and illegal regain leave showErrorMsgBox false, so they produce
                // no box and leave the flag unchanged.
                if (showErrorMsgBox && _errorMsgBoxShown == false) {
                    _errorMsgBoxShown = true;
                    GTPUMessageBox.Show(null, new MessageBoxEventHandler(showErrorMsg_Closed)
                                                    , message, title
                                                    , MessageBoxIcon.Error
                                                    , MessageBoxButtons.OK);
                }

            } catch (Exception ex) {
                _errorMsgBoxShown = false;
                ExceptionHelp.HandleException(this, "_showErrorMsg", ex);
            }
        }

        /// <summary>
        /// Clearing the flag lets the next start error open a new box.
        /// </summary>
        private void showErrorMsg_Closed(object sender, MessageBoxEventArgs e) {
                _errorMsgBoxShown = false;
            }

        /// <summary>
        /// Yes or OK selects forced regain for the next start. Cancel changes nothing. Both clear
        /// the tracking field so a later regain result can prompt again.
        /// </summary>
        private void MsgBoxRegainRequest_Closed(object sender, MessageBoxEventArgs e) {
            try {
                if (e.DialogResult == DialogResult.Yes || e.DialogResult == DialogResult.OK) {
                    _regainmode = RegainMode.REGAIN_FORCED;
                }
                else if (e.DialogResult == DialogResult.No) {
                    // The second dialog reuses _msgBoxRegain. The return skips the nulling below,
                    // so the field keeps tracking this new box.
                    string[] buttonsBoxRegain = { _tpsRM.GetString("COMMON_TXT_YES"), _tpsRM.GetString("COMMON_TXT_NO"), _tpsRM.GetString("COMMON_TXT_CANCEL") };
                    GTPUMessageBox.Show(null, new MessageBoxEventHandler(MsgBoxRegainRequest2_Closed)
                                                    , _tpsRM.GetString("VIEWRCO_TXT_REGAINWARNINGMSG"), _tpsRM.GetString("VIEWRCO_TXT_REGAINMSGTITLE")
                                                    , _tpsRM.GetImage("tpu-information32.png")
                                                    , buttonsBoxRegain, out _msgBoxRegain);
                    return;
                }
                else if (e.DialogResult == DialogResult.Cancel) {
                    // Nothing to do
                }
                _msgBoxRegain = null;
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "MsgBoxRegainRequest_Closed", ex);
            }
        }
        /// <summary>
        /// Yes selects forced regain without clear and No selects forced regain. Cancel leaves the
        /// mode as it is.
        /// </summary>
        private void MsgBoxRegainRequest2_Closed(object sender, MessageBoxEventArgs e) {
            try {
                if (e.DialogResult == DialogResult.Yes) {
                    _regainmode = RegainMode.REGAIN_FORCED_NO_CLEAR;
                }
                else if (e.DialogResult == DialogResult.No) {
                    _regainmode = RegainMode.REGAIN_FORCED;
                }
                else if (e.DialogResult == DialogResult.Cancel) {
                    // Nothing to do
                }
                _msgBoxRegain = null;
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "MsgBoxRegainRequest2_Closed", ex);
            }
        }
        /// <summary>
        /// Only Yes accepts the simulated instruction. Any other result, including closing the box
        /// some other way, answers false.
        /// </summary>
        private void MsgBoxSimulate_Closed(object sender, MessageBoxEventArgs e) {
            try {
                if (e.DialogResult == DialogResult.Yes) {
                    _latestSimulationEvent.Respond(true);
                }
                else {
                    _latestSimulationEvent.Respond(false);
                }
                _msgBoxSimulate = null;
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "MsgBoxSimulate_Closed", ex);
            }
        }
        #endregion
        #region hold to run
        /// <summary>
        /// Returns true only when Rapid is present and the command was set without throwing. The
        /// worker stores this as its started flag.
        /// </summary>
        private bool SetHold2RunCommand(Rapid.HoldToRunCommand cmd) {
            bool bret = false;
            try {
                if (_dclRapid != null) {
                    _dclRapid.HoldToRun = cmd;
                    bret = true;
                }
            } catch (GeneralException gex) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "SetHold2RunCommand", gex);
                
            } catch (Exception e) {
                ExceptionHelp.TraceUnhandledSystemExceptions(this, "SetHold2RunCommand", e);
            }
            return bret;
        }
        /// <summary>
        /// Setting the counter to 0 and waking the worker makes it stop the timer and send Stop if
        /// hold-to-run was started.
        /// </summary>
        private void StopHold2Run() {
            _iKeyHold2RunPressedCounter = 0;
            _evntHold2Run.Set();
        }

        /// <summary>
        /// Only after a start that reported success and in a mode where hold-to-run applies. The
        /// counter is set to 1, not incremented, and the worker is woken to send Start.
        /// </summary>
        private void StartHold2Run(Controller.OperatingModeType mode, bool enabled) {
            if (enabled && IsHoldToRunActive(mode)) {
                _iKeyHold2RunPressedCounter = 1;
                _evntHold2Run.Set();
            }
        }

        /// <summary>
        /// The due time and period are the same value, so 700 gives a first tick after 700 ms and
        /// one every 700 ms after that. Infinite stops the timer.
        /// </summary>
        private void SetHold2RunTimer(int value) {
            if (_pressedKeyHold2RunTimer != null)
                _pressedKeyHold2RunTimer.Change(value, value);
        }

        /// <summary>
        /// CYCLE start with the mode left for _StartExecute to resolve; the resolved mode then
        /// decides whether hold-to-run begins.
        /// </summary>
        private void _OnPlay() {
            try {
                Controller.OperatingModeType opMode = Controller.OperatingModeType.UNDEFINED;
                bool bret = _StartExecute(ExecutionMode.CYCLE, ref opMode);
                StartHold2Run(opMode, bret);
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnPlay", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnPlay", e);
            }
        }

        /// <summary>
        /// On DE380 and DE390, releasing start, forward or backward ends hold-to-run.
        /// </summary>
        private void _OnPlayRelease() {
            try {
                StopHold2Run();
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnPlayRelease", e);
            }
        }

        /// <summary>
        /// Stop cancels any pending regain choice as well as hold-to-run.
        /// </summary>
        private void _OnStop() {
            try {
                _regainmode = RegainMode.NO_REGAIN;
                StopHold2Run();
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnStop", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnStop", e);
            }
        }

        /// <summary>
        /// CYCLE and INSTRUCTION become CONTINUE. Any other value of the shared Rapid.ExecutionMode
        /// is passed on unchanged.
        /// </summary>
        private void _OnForward() {
            try {
                ExecutionMode exeMode = Rapid.ExecutionMode;
                if (exeMode == ExecutionMode.CYCLE || exeMode == ExecutionMode.INSTRUCTION)
                    exeMode = ExecutionMode.CONTINUE;
                Controller.OperatingModeType opMode = Controller.OperatingModeType.UNDEFINED;
                bool bret = _StartExecute(exeMode, ref opMode);
                StartHold2Run(opMode, bret);
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnForward", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnForward", e);
            }
        }

        private void _OnForwardRelease() {
            try {
                StopHold2Run();
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnForwardRelease", e);
            }
        }

        /// <summary>
        /// Backward starts a TEST_CYCLE run and otherwise follows the same path as play and
        /// forward.
        /// </summary>
        private void _OnBackward() {
            try {
                Controller.OperatingModeType opMode = Controller.OperatingModeType.UNDEFINED;
                bool bret = _StartExecute(ExecutionMode.TEST_CYCLE, ref opMode);
                StartHold2Run(opMode, bret);
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnBackward", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnBackward", e);
            }
        }

        private void _OnBackwardRelease() {
            try {
                StopHold2Run();
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnBackwardRelease", e);
            }
        }
        #endregion
        #region *** DCL ***

        /// <summary>
        /// A state other than MOTORS_ON drops any pending regain choice. MOTORS_ON ends the
        /// ProcessMotorOnYuMi wait.
        /// </summary>
        private void _OnStateChanged(object sender, Controller.StateTypeArgs sta) {
            try {
                if (sta.State != Controller.StateType.MOTORS_ON)
                    _regainmode = RegainMode.NO_REGAIN;
                if (sta.State == Controller.StateType.MOTORS_ON)
                    bMotorOn = true;
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnStateChanged", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnStateChanged", e);
            }
        }

        /// <summary>
        /// _closeMsg already launches views for AUTOMATIC and MANUAL, so this adds
        /// MANUAL_REDUCE_SPEED and all three modes get their view.
        /// </summary>
        private void OpModeChange(object sender, EventArgs e) {
            try {
                Controller.OperatingModeTypeArgs args = e as Controller.OperatingModeTypeArgs;
                _closeMsg(null, e);
                if (args.OperatingMode == Controller.OperatingModeType.MANUAL_REDUCE_SPEED) {
                    _launchAppOnOpModeChange(args.OperatingMode);
                }
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "OpModeChange", ge);
            } catch (Exception exe) {
                ExceptionHelp.GenerateException(this, "OpModeChange", exe);
            }
        }
        /// <summary>
        /// Marshals mode changes to the UI thread only while the control is active, which is false
        /// once Dispose has started.
        /// </summary>
        private void _onOperatingModeChanged(object sender, Controller.OperatingModeTypeArgs e) {
            try {
                if (_active) {
                    Invoke(new EventHandler(OpModeChange), new object[] { sender, e });
                }
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_onOperatingModeChanged", ge);
            } catch (Exception exe) {
                ExceptionHelp.GenerateException(this, "_onOperatingModeChanged", exe);
            }
        }
        #endregion

        /// <summary>
        /// Subscribed only on PC simulation. Started opens the hold-to-run box, and any other event
        /// closes all tracked dialogs.
        /// </summary>
        private void _onHold2RunChanged(object sender, Rapid.HoldToRunArgs e) {
            try {
                if (e.HoldToRunEvent == HoldToRunEvent.Started) {
                    Invoke(new EventHandler(_showMsg), new object[] { Modes.Hold2Run, new EventArgs() });
                }
                else {
                    Invoke(new EventHandler(_closeMsg), new object[] { null, null });
                }
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_onHold2RunChanged", ge);
            } catch (Exception exe) {
                ExceptionHelp.GenerateException(this, "_onHold2RunChanged", exe);
            }
        }
        /// <summary>
        /// Counts held hold-to-run keys, capped at 2 because there are two keys. A press at the cap
        /// is traced, and the worker is woken either way.
        /// </summary>
        private void _OnKeyHold2Run() {
            try {
                bool atCap = false;
                int pressedCounter = -1;
                lock (this) {
                    if (_iKeyHold2RunPressedCounter < 2)
                        _iKeyHold2RunPressedCounter++;
                    else
                        atCap = true;
                    pressedCounter = _iKeyHold2RunPressedCounter;
                }
                if (atCap)
                    NetTrace.Write("[TpsExecute]::_OnKeyHold2Run Invalid counter value {0}\n", pressedCounter);
                _evntHold2Run.Set();
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnKeyHold2Run", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnKeyHold2Run", e);
            }
        }

        /// <summary>
        /// Decrements with a floor of 0, so an unmatched release cannot make the counter negative.
        /// </summary>
        private void _OnKeyHold2RunReleased() {
            try {
                lock (this) {
                    if (_iKeyHold2RunPressedCounter > 0)
                        _iKeyHold2RunPressedCounter--;
                }
                _evntHold2Run.Set();
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "_OnKeyHold2RunReleased", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "_OnKeyHold2RunReleased", e);
            }
        }

        // State shared by the hold to run handler thread, the timer and the key events
        private int                                 _iKeyHold2RunPressedCounter;
        /// <summary>
        /// True between a successful Start command and the next Stop. The timer callback reads it
        /// under lock(this) to decide whether to resend a step.
        /// </summary>
        private bool                                _bKeyHold2RunStarted;
        private System.Threading.Timer              _pressedKeyHold2RunTimer;
        private System.Threading.Thread             _hold2RunHandlerThread;
        private System.Threading.AutoResetEvent     _evntHold2Run;
        /// <summary>
        /// Set by Dispose before it signals the event. After it the worker sends one Stop and
        /// leaves, and the timer stops itself.
        /// </summary>
        private bool                                _bEndHold2Run;
        /// <summary>
        /// Set in the worker's finally block; Dispose waits on it before disposing the timer.
        /// </summary>
        private System.Threading.ManualResetEvent   _evntHold2RunThreadTerminated;
        private bool                                _bSubscribed4Hold2Run;

        /// <summary>
        /// Each signal reads the counter once under the lock. A positive count with nothing started
        /// arms the 700 ms timer and sends Start. A zero count with hold-to-run started disarms the
        /// timer and sends Stop. Repeated signals with no change do nothing.
        /// </summary>
        private void _hold2RunHandler() {
            try {
                int pressedCounter = 0;
                while (!_bEndHold2Run) {
                    _evntHold2Run.WaitOne();
                    lock (this) {
                        pressedCounter = _iKeyHold2RunPressedCounter;
                    }
                    if (!_bEndHold2Run) {
                        if (pressedCounter > 0) {
                            if (!_bKeyHold2RunStarted) {
                                // The timer is armed before Start is sent, but its callback
                                // resends only after the started flag is set from Start's result.
                                SetHold2RunTimer(700);
                                _bKeyHold2RunStarted = SetHold2RunCommand(Rapid.HoldToRunCommand.Start);
                            }
                        }
                        else {
                            if (_bKeyHold2RunStarted) {
                                // Timeout.Infinite stops the timer. The started flag is cleared
                                // under the lock that the timer callback also takes, so no
                                // ResendStep can follow this Stop.
                                SetHold2RunTimer(System.Threading.Timeout.Infinite);
                                lock (this) {
                                    _bKeyHold2RunStarted = false;
                                }
                                SetHold2RunCommand(Rapid.HoldToRunCommand.Stop);
                            }
                        }
                    }
                    else /*  End dispatching */ {
                        // Dispose woke the thread, so Stop is sent whatever state hold-to-run is
                        // in, and the loop condition then ends the thread.
                        SetHold2RunCommand(Rapid.HoldToRunCommand.Stop);
                    }
                }
            } catch (Exception e) {
                ExceptionHelp.HandleException(this, "_hold2RunHandler", e);
            } finally {
                try {
                    // Cleanup objects
                    lock (this) {
                        // _bSubscribed4Hold2Run is tested and cleared under the lock so that this
                        // block and Dispose never unsubscribe twice.
                        if (_bSubscribed4Hold2Run) {
                            _bSubscribed4Hold2Run = false;
                            _devServer.KeyHoldToRun1Released -= new DeviceKeyEventHandler(_OnKeyHold2RunReleased);
                            _devServer.KeyHoldToRun2Released -= new DeviceKeyEventHandler(_OnKeyHold2RunReleased);
                            _devServer.KeyHoldToRun1 -= new DeviceKeyEventHandler(_OnKeyHold2Run);
                            _devServer.KeyHoldToRun2 -= new DeviceKeyEventHandler(_OnKeyHold2Run);
                        }
                    }
                    // Signalled last, after the unsubscription, so the wait in Dispose ends only
                    // when nothing of the worker is left.
                    _evntHold2RunThreadTerminated.Set();
                } catch (Exception ex) {
                    ExceptionHelp.HandleException(this, "_hold2RunHandler finally", ex);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 700 ms while armed. It sends ResendStep only while
        /// hold-to-run is started and not ending, and stops itself when ending. Holding the lock
        /// keeps it from overlapping with the worker clearing the started flag.
        /// </summary>
        private void _KeyHold2RunTimerFunc(object inparam) {
            try {
                lock (this) {
                    if (!_bEndHold2Run) {
                        if (_bKeyHold2RunStarted) {
                            _dclRapid.HoldToRun = Rapid.HoldToRunCommand.ResendStep;
                        }
                    }
                    else {
                        SetHold2RunTimer(System.Threading.Timeout.Infinite);
                    }
                }
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_KeyHold2RunTimerFunc", ex);
            }
        }
        #region DCL event handlers
        /// <summary>
        /// User keys 1 to 4 map to keyID indexes 0 to 3. Each press reloads the key data from the
        /// XML file, so configuration changes apply at the next press.
        /// </summary>
        private void _OnKeyUser1() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[0].Mode = TpsProgrammableKeys.KeyMode.Pressed;
                keyExec(_progKeys.keyID[0]);
            } catch (GeneralException ge) {
                // A signal set or reset action refused with E_NOT_EXECUTABLE shows a warning box
                // and is traced. Other errors from signal keys go to ReThrowException, and errors
                // from other key types are handled here.
                if (_progKeys.keyID[0].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet || _progKeys.keyID[0].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalReset) {
                    ReturnCodeRobAPI code = (ReturnCodeRobAPI)ge.HResult;
                    if (code == ReturnCodeRobAPI.E_NOT_EXECUTABLE) {
                        Invoke(new EventHandler(_showExceptionMsg), new object[] { _progKeys.keyID[0], new EventArgs() });
                        ExceptionHelp.TraceHandledSystemExceptions(this, "keyExec", ge, new string[] { "IO action rejected by controller." });
                    }
                    else {
                        ExceptionHelp.ReThrowException(this, "keyExec", ge);
                    }
                }
                else {
                    ExceptionHelp.HandleException(this, "_OnKeyUser1", ge);
                }
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser1", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser1", e);
            }
        }

        /// <summary>
        /// Release acts only for keys configured as Hold with SignalSet; keyExec then runs the
        /// action with Mode set to Released.
        /// </summary>
        public void _OnKeyUser1Released() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[0].Mode = TpsProgrammableKeys.KeyMode.Released;
                if (_progKeys.keyID[0].KeyPressed == TpsProgrammableKeys.KeyPressedEnum.Hold && _progKeys.keyID[0].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet) {
                    keyExec(_progKeys.keyID[0]);
                }
            } catch (GeneralException ge) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser1Released", ge);
                ExceptionHelp.HandleException(this, "_OnKeyUser1Released", ge);
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser1Released", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser1Released", e);
            }
        }
        /// <summary>
        /// Same handling as key 1, for keyID index 1.
        /// </summary>
        private void _OnKeyUser2() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[1].Mode = TpsProgrammableKeys.KeyMode.Pressed;
                keyExec(_progKeys.keyID[1]);
            } catch (GeneralException ge) {
                if (_progKeys.keyID[1].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet || _progKeys.keyID[1].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalReset) {
                    ReturnCodeRobAPI code = (ReturnCodeRobAPI)ge.HResult;
                    if (code == ReturnCodeRobAPI.E_NOT_EXECUTABLE) {
                        Invoke(new EventHandler(_showExceptionMsg), new object[] { _progKeys.keyID[1], new EventArgs() });
                        ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser2", ge, new string[] { "IO action rejected by controller." });
                    }
                    else {
                        ExceptionHelp.ReThrowException(this, "_OnKeyUser2", ge);
                    }
                }
                else {
                    ExceptionHelp.HandleException(this, "_OnKeyUser2", ge);
                }
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser2", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser2", e);
            }
        }

        private void _OnKeyUser2Released() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[1].Mode = TpsProgrammableKeys.KeyMode.Released;
                if (_progKeys.keyID[1].KeyPressed == TpsProgrammableKeys.KeyPressedEnum.Hold && _progKeys.keyID[1].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet) {
                    keyExec(_progKeys.keyID[1]);
                }
            } catch (GeneralException ge) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser2Released", ge);
                ExceptionHelp.HandleException(this, "_OnKeyUser2Released", ge);
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser2Released", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser2Released", e);
            }
        }
        /// <summary>
        /// Same handling as key 1, for keyID index 2.
        /// </summary>
        private void _OnKeyUser3() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[2].Mode = TpsProgrammableKeys.KeyMode.Pressed;
                keyExec(_progKeys.keyID[2]);
            } catch (GeneralException ge) {
                if (_progKeys.keyID[2].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet || _progKeys.keyID[2].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalReset) {
                    ReturnCodeRobAPI code = (ReturnCodeRobAPI)ge.HResult;
                    if (code == ReturnCodeRobAPI.E_NOT_EXECUTABLE) {
                        Invoke(new EventHandler(_showExceptionMsg), new object[] { _progKeys.keyID[2], new EventArgs() });
                        ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser3", ge, new string[] { "IO action rejected by controller." });
                    }
                    else {
                        ExceptionHelp.ReThrowException(this, "_OnKeyUser3", ge);
                    }
                }
                else {
                    ExceptionHelp.HandleException(this, "_OnKeyUser3", ge);
                }
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser3", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser3", e);
            }
        }

        private void _OnKeyUser3Released() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[2].Mode = TpsProgrammableKeys.KeyMode.Released;
                if (_progKeys.keyID[2].KeyPressed == TpsProgrammableKeys.KeyPressedEnum.Hold && _progKeys.keyID[2].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet) {
                    keyExec(_progKeys.keyID[2]);
                }
            } catch (GeneralException ge) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser3Released", ge);
                ExceptionHelp.HandleException(this, "_OnKeyUser3Released", ge);
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser3Released", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser3Released", e);
            }
        }
        /// <summary>
        /// Same handling as key 1, for keyID index 3.
        /// </summary>
        private void _OnKeyUser4() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[3].Mode = TpsProgrammableKeys.KeyMode.Pressed;
                keyExec(_progKeys.keyID[3]);
            } catch (GeneralException ge) {
                if (_progKeys.keyID[3].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet || _progKeys.keyID[3].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalReset) {
                    ReturnCodeRobAPI code = (ReturnCodeRobAPI)ge.HResult;
                    if (code == ReturnCodeRobAPI.E_NOT_EXECUTABLE) {
                        Invoke(new EventHandler(_showExceptionMsg), new object[] { _progKeys.keyID[3], new EventArgs() });
                        ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser4", ge, new string[] { "IO action rejected by controller." });
                    }
                    else {
                        ExceptionHelp.ReThrowException(this, "_OnKeyUser4", ge);
                    }
                }
                else {
                    ExceptionHelp.HandleException(this, "_OnKeyUser4", ge);
                }
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser4", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser4", e);
            }
        }

        private void _OnKeyUser4Released() {
            try {
                _progKeys.GetKeyDataFromXMLFile();
                _progKeys.keyID[3].Mode = TpsProgrammableKeys.KeyMode.Released;
                if (_progKeys.keyID[3].KeyPressed == TpsProgrammableKeys.KeyPressedEnum.Hold && _progKeys.keyID[3].KeyType == TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet) {
                    keyExec(_progKeys.keyID[3]);
                }
            } catch (GeneralException ge) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser4Released", ge);
                ExceptionHelp.HandleException(this, "_OnKeyUser4Released", ge);
            } catch (Exception e) {
                ExceptionHelp.TraceHandledSystemExceptions(this, "_OnKeyUser4Released", e);
                ExceptionHelp.HandleException(this, "_OnKeyUser4Released", e);
            }
        }

        /// <summary>
        /// Actions that are not signal set or reset always run. Signal actions run only when
        /// CheckUASRights for UAS_IO_WRITE returns non-null; otherwise one access-denied box is
        /// shown until it is acknowledged.
        /// </summary>
        private void keyExec(TpsProgrammableKeys.KeyAction key) {
            try {
                if (_dclController.CheckUASRights("UAS_IO_WRITE") != null || (key.KeyType != TpsProgrammableKeys.ProgKeyTypeEnum.SignalSet
                    && key.KeyType != TpsProgrammableKeys.ProgKeyTypeEnum.SignalReset)) {
                    key.ExecuteAction();
                }
                else {
                    if (!_uasMsgShown) {
                        Invoke(new EventHandler(_showUASMsg), new object[] { key, new EventArgs() });
                        // Set after Invoke returns; _onUASMsgAnswer clears it when the box is
                        // closed with OK.
                        _uasMsgShown = true;
                    }
                }
            } catch (GeneralException ge) {
                ExceptionHelp.ReThrowException(this, "keyExec", ge);
            } catch (Exception e) {
                ExceptionHelp.GenerateException(this, "keyExec", e);
            }
        }

        /// <summary>
        /// Shown through Invoke from the user key handlers when the controller refuses an IO
        /// action. Nothing tracks it, so each refusal opens its own box.
        /// </summary>
        private void _showExceptionMsg(object sender, EventArgs e) {
            try {
                GTPUMessageBox.Show(null, null
                                            , _tpsRM.GetString("VIEWRCO_TXT_RCOREJECTMSG"), _tpsRM.GetString("VIEWIO_TXT_MSGBOXTITLEERROR")
                                            , MessageBoxIcon.Warning
                                            , MessageBoxButtons.OK);
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_showExceptionMsg", ex);
            }
        }

        private void _showUASMsg(object sender, EventArgs e) {
            try {
                GTPUMessageBox.Show(null, new MessageBoxEventHandler(_onUASMsgAnswer)
                                            , _tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG"), _tpsRM.GetString("VIEWUAS_TXT_ACCDENIED")
                                            , MessageBoxIcon.Information
                                            , MessageBoxButtons.OK);

            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_showUASMsg", ex);
            }
        }
        /// <summary>
        /// The box offers only OK, which re-enables the access-denied message for the next refused
        /// key.
        /// </summary>
        private void _onUASMsgAnswer(object sender, MessageBoxEventArgs me) {
            try {
                if (me.DialogResult == DialogResult.OK) {
                    _uasMsgShown = false;
                }
            } catch (Exception ex) {
                ExceptionHelp.HandleException(this, "_onUASMsgAnswer", ex);
            }
        }
        #endregion

        #region IPendingEventHandlerObjects Members

        /// <summary>
        /// The list is created on first use, and duplicate objects are added again, since ArrayList
        /// keeps them.
        /// </summary>
        void IPendingEventHandlerObjects.AddPendingObject(object obj) {
            lock (_lockPendingObjects) {
                if (this._pendingObjects == null)
                    this._pendingObjects = new ArrayList();
                this._pendingObjects.Add(obj);
            }
        }

        /// <summary>
        /// Removes the first matching entry only. Nothing happens if the list was never created or
        /// the object is absent.
        /// </summary>
        void IPendingEventHandlerObjects.RemovePendingObject(object obj) {
            lock (_lockPendingObjects) {
                if (this._pendingObjects != null)
                    this._pendingObjects.Remove(obj);
            }
        }

        #endregion

        /// <summary>
        /// These values are passed boxed as the sender argument of _showMsg and cast back to pick
        /// the dialog in _launchMessageBox.
        /// </summary>
        private enum Modes {
            RegainRequest = 0,
            RegainRequestNoClear = 1,
            Hold2Run = 2,
            PathRemain = 3,
            SimulateInstruction = 4,
        }
    }
}
