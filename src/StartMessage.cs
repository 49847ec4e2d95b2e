namespace DRAVEVIO.Robotics.Tps.Controls {
    /// <summary>
    /// Carried by the WARN_AT_START message: its receiver leaves in ReadyToExecute whether the
    /// start may go ahead.
    /// </summary>
    public class StartMessage {
        public StartMessage(bool warnAtStart, bool buttonCursorVisible) {
            WarnAtStart = warnAtStart;
            ButtonCursorVisible = buttonCursorVisible;
        }

        public bool WarnAtStart { get; private set; }
        public bool ButtonCursorVisible { get; private set; }
        public bool ReadyToExecute { get; set; }
    }
}
