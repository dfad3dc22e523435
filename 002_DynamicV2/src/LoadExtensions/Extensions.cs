/*
 * Gives any control mouse move and corner resize through two handlers that share per-control state
 * captured in the closure: MouseDown records the press point and picks the mode, and MouseMove
 * applies it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LoadExtensions
{
    public static class Extensions
    {
        /// <summary>
        /// Size in pixels of the corner hot zone, and also the smallest width and height a resize
        /// may set.
        /// </summary>
        private const int Grip = 8;

        /// <summary>
        /// Dragging the control with the left mouse button moves it; dragging from near its bottom-right corner resizes it.
        /// </summary>
        public static void Control_MoveandResize(Control control)
        {
            Point start = Point.Empty;
            bool resizing = false;
            control.MouseDown += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left)
                    return;
                start = e.Location;
                // For a 75 by 23 control, a press at (70, 18) resizes and one at (5, 5) moves.
                resizing = e.X >= control.Width - Grip && e.Y >= control.Height - Grip;
            };
            control.MouseMove += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left)
                    return;
                // A move adds the pointer's offset from the press point: a press at (5, 5) then a
                // move to (25, 15) shifts the control by (20, 10).
                if (resizing)
                    control.Size = new Size(Math.Max(e.X, Grip), Math.Max(e.Y, Grip));
                else
                    control.Location = new Point(control.Left + e.X - start.X, control.Top + e.Y - start.Y);
            };
        }
    }
}
