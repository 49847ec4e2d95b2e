/*
 * Builds a 640 by 480 main window, hands it to the site and to TpsExecute, starts the auto-start
 * views when the window first appears, and disposes TpsExecute once the message loop ends.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

namespace DRAVEVIO.Robotics.Tps {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Form mainWindow = new Form { Text = "Teach pendant", ClientSize = new Size(640, 480) };
            TafSite site = new TafSite(mainWindow);
            TpsExecute execute = new TpsExecute(mainWindow, site, new DeviceServer(), new Controller(), new Rapid());
            // Shown fires only the first time the form is displayed, so views start once the
            // window exists on screen.
            mainWindow.Shown += delegate { execute.AutoStartViews(); };
            Application.Run(mainWindow);
            execute.Dispose();
        }
    }
}
