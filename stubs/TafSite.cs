// Stand-in for the pendant's host application framework (DRAVEVIO.Robotics.WinCore.TPAppFwk.Base
// and .WinCore.TPAppFwkRuntime): the site that launches views in the main window and closes
// dialogs, and the reflector that carries messages between applications by category.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

namespace DRAVEVIO.Robotics.WinCore.TPAppFwk.Base {
    public interface ITafSite {
        void GetContainerContext(Control control, out TacContainerContext context);
        bool IsCurrentApp_A_TestApp(string view);
        TacLaunchInfo GetTacLaunchInfo(string dll, string type);
        void LaunchTPAppControl(ref TacLaunchInfo launchInfo, out TacContainerContext context);
    }

    public interface ITafTPDialogSite {
        void CloseDialog(ref TacContainerContext context, Control dialog, out object eventArgs);
    }

    public class TacLaunchInfo {
        public string Dll { get; internal set; }
        public string Type { get; internal set; }
        public object InitParam { get; set; }
        public object InitData { get; set; }
        public bool CreateNewInstance { get; set; }
    }

    public class TacContainerContext {
        public Control Control { get; internal set; }
    }

    /// <summary>
    /// The host over the pendant's main window: a launched view fills the window, in front, and
    /// becomes the current application.
    /// </summary>
    public class TafSite : ITafSite, ITafTPDialogSite {
        private readonly Control _mainWindow;
        private Control _currentApp;

        public TafSite(Control mainWindow) {
            _mainWindow = mainWindow;
        }

        public void GetContainerContext(Control control, out TacContainerContext context) {
            context = new TacContainerContext { Control = control };
        }

        public bool IsCurrentApp_A_TestApp(string view) {
            return _currentApp != null && _currentApp.GetType().FullName == view;
        }

        public TacLaunchInfo GetTacLaunchInfo(string dll, string type) {
            return new TacLaunchInfo { Dll = dll, Type = type };
        }

        public void LaunchTPAppControl(ref TacLaunchInfo launchInfo, out TacContainerContext context) {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, launchInfo.Dll);
            Type type = Assembly.LoadFrom(path).GetType(launchInfo.Type, true);
            Control app = (Control)Activator.CreateInstance(type);
            app.Dock = DockStyle.Fill;
            _mainWindow.Controls.Add(app);
            app.BringToFront();
            _currentApp = app;
            context = new TacContainerContext { Control = app };
            NetTrace.Write("TafSite.LaunchTPAppControl {0} ({1})\n", launchInfo.Type, launchInfo.Dll);
        }

        public void CloseDialog(ref TacContainerContext context, Control dialog, out object eventArgs) {
            dialog.Hide();
            eventArgs = null;
        }
    }
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime {
    public delegate void TafReflectorEventHandler(object sender, TafReflectionMessage e);

    public class TafReflectionMessage {
        public TafReflectionMessage(string category, string message, object sender) {
            Category = category;
            Message = message;
            Sender = sender;
        }

        public string Category { get; private set; }
        public string Message { get; private set; }
        public object Sender { get; private set; }
        public object Data { get; set; }
    }

    public static class TafReflector {
        private static readonly Dictionary<string, List<TafReflectorEventHandler>> _handlers = new Dictionary<string, List<TafReflectorEventHandler>>();

        public static void SubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories) {
            lock (_handlers) {
                foreach (string category in categories) {
                    if (!_handlers.ContainsKey(category)) _handlers.Add(category, new List<TafReflectorEventHandler>());
                    _handlers[category].Add(handler);
                }
            }
        }

        public static void UnsubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories) {
            lock (_handlers) {
                foreach (string category in categories) {
                    if (_handlers.ContainsKey(category)) _handlers[category].Remove(handler);
                }
            }
        }

        public static void SendTafReflectorMessage(TafReflectionMessage msg) {
            NetTrace.Write("TafReflector {0} {1}\n", msg.Category, msg.Message);
            TafReflectorEventHandler[] handlers;
            lock (_handlers) {
                List<TafReflectorEventHandler> list;
                handlers = _handlers.TryGetValue(msg.Category, out list) ? list.ToArray() : new TafReflectorEventHandler[0];
            }
            foreach (TafReflectorEventHandler handler in handlers) {
                handler(msg.Sender, msg);
            }
        }
    }
}
