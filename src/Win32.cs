/*
 * Declares the user32 calls that convert client coordinates to screen coordinates and move a
 * window, together with the POINT layout they use.
 */
#pragma warning disable 1591
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace MitaLia
{
    static class Win32
    {
        [DllImport("user32.dll")]
        internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// The fields stay in X, Y order as two ints, the layout ClientToScreen reads and writes
        /// through ref.
        /// </summary>
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                this.X = x;
                this.Y = y;
            }

            /// <summary>
            /// Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            /// </summary>
            public POINT(Point pt)
            {
                this.X = Convert.ToInt32(pt.X);
                this.Y = Convert.ToInt32(pt.Y);
            }
        }

        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
    }
}
