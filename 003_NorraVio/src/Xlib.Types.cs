using System;
using System.Runtime.InteropServices;

namespace NorraVio
{
    public partial class Xlib
    {
        public delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

        /// <summary>
        /// Without a handler of its own libX11 ends the process on the first error, such as a
        /// window that has gone.
        /// </summary>
        [DllImport("libX11.so.6")]
        public extern static XErrorHandler XSetErrorHandler(XErrorHandler handler);

        /// <summary>
        /// The int that libX11 calls return. XGetWindowProperty gives Success (0); most other
        /// calls give a nonzero value when they succeed.
        /// </summary>
        public enum Status : int
        {
            Success = 0,
            Failure = 1
        }

        /// <summary>
        /// An X window id. A struct of one ulong is passed to libX11 and returned as that ulong.
        /// </summary>
        public struct Window
        {
            public readonly ulong Value;

            public Window(ulong value)
            {
                Value = value;
            }
        }

        public struct Colormap
        {
            public readonly ulong Value;
        }
    }
}
