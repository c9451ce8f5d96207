using System.Drawing;
using System.Windows.Forms;

namespace Mirono {
  // A plain cover of one colour over a whole screen, beneath the other windows, so that the
  // meeting and the kept windows stay in sight above it. No taskbar button, never activated.
  internal class CurtainForm : Form {
    public CurtainForm(Color color) {
      Text = "Mirono";
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      BackColor = color;
    }

    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
      get {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x08000080; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        return cp;
      }
    }

    // Covers the given screen bounds, at the bottom of the z-order.
    public void Cover(Rectangle b) {
      Bounds = b;
      if (!Visible) Show();
      Native.SetWindowPos(Handle, Native.HWND_BOTTOM, b.X, b.Y, b.Width, b.Height,
        0x0050u); // SWP_SHOWWINDOW | SWP_NOACTIVATE
    }
  }
}
