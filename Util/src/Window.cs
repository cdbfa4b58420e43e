using System;
using System.Drawing;
using System.Windows.Forms;

namespace Util
{
    /// <summary>
    /// Drags a borderless window. Called from MouseMove with the pointer's position in the control
    /// under it: while no button is down it remembers that point as the grip, and while the left
    /// button is held it moves the window by how far the pointer has left the grip.
    /// </summary>
    public static class Window
    {
        private static Point _grip;

        public static void Move(IntPtr handle, int x, int y)
        {
            var window = Control.FromHandle(handle);
            if (window == null) return;
            if (Control.MouseButtons != MouseButtons.Left)
                _grip = new Point(x, y);
            else
                window.Location = new Point(window.Left + x - _grip.X, window.Top + y - _grip.Y);
        }
    }
}
