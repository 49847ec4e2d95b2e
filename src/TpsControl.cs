using System.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms {
    /// <summary>
    /// The base class of the pendant's controls.
    /// </summary>
    public class TpsControl : Control {
    }
}
