/*
 * Declares P/Invoke bindings to libX11 and wraps the calls that return memory allocated by Xlib.
 * XGetWindowName tries the UTF-8 _NET_WM_NAME property first and falls back to WM_NAME, copying
 * the bytes into a managed string. The XQueryTree wrapper turns the returned child array into a
 * List<Window>, and XQueryParent keeps only the parent. Each wrapper releases Xlib's memory with
 * XFree once it has been copied. The structs and enums mirror Xlib's C layouts and values so they
 * marshal directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NorraVio
{
    public partial class Xlib
    {

        /// <summary>
        /// Returns a display connection pointer, or IntPtr.Zero when the display cannot be opened.
        /// </summary>
        [DllImport("libX11.so.6")]
        public extern static IntPtr XOpenDisplay(string display);

        [DllImport("libX11.so.6")]
        public extern static Status XCloseDisplay(IntPtr display);

        [DllImport("libX11.so.6")]
        public extern static Window XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        public extern static Status XGetWindowAttributes(IntPtr display, Window window, out XWindowAttributes attributes);

        /// <summary>
        /// With only_if_exists False the atom is created if it is missing, so a usable atom comes
        /// back even when no client has interned the name yet.
        /// </summary>
        [DllImport("libX11.so.6")]
        public extern static Atom XInternAtom(IntPtr display, string name, Bool only_if_exists);

        [DllImport("libX11.so.6")]
        public extern static Status XFetchName(IntPtr display, Window w, ref IntPtr window_name_return);

        /// <summary>
        /// The long parameters map to C long, which is 64-bit on x64 Linux; a non-zero prop_return
        /// must be released with XFree.
        /// </summary>
        [DllImport("libX11.so.6")]
        public extern static Status XGetWindowProperty(IntPtr display,
                                                Window w,
                                                Atom property,
                                                long long_offset,
                                                long long_length,
                                                Bool delete,
                                                Atom req_type,
                                                ref Atom actual_type_return,
                                                ref int actual_format_return,
                                                ref ulong nitems_return,
                                                ref ulong bytes_after_return,
                                                ref IntPtr prop_return);

        /// <summary>
        /// Raw form of the call; the managed overloads below use it and free the children array it
        /// returns.
        /// </summary>
        [DllImport("libX11.so.6")]
        private static extern Status XQueryTree(
            IntPtr display,
            Window window,
            ref Window WinRootReturn,
            ref Window WinParentReturn,
            ref IntPtr ChildrenReturn,
            ref UInt32 nChildren);

        /// <summary>
        /// Sentinel window id: X resource ids never set their top bits, so the all-ones value
        /// cannot collide with a real window.
        /// </summary>
        public static Window InvalidWindow = new Window(ulong.MaxValue);

        public static Status XGetWindowName(IntPtr display, Window w, out string name)
        {
            // The name starts empty so that every failure path still leaves a non-null string.
            name = string.Empty;

            Atom utf8_string_atom = XInternAtom(display, "UTF8_STRING", Bool.False);
            Atom net_wm_name_atom = XInternAtom(display, "_NET_WM_NAME", Bool.False);
            Atom actual_type_return = Atom.None;
            int actual_format_return = 0;
            ulong nitems_return = 0; // number of items
            ulong bytes_after_return = 0; // number of bytes remaining to be read in the property value; we should get 0
            IntPtr data = IntPtr.Zero;

            // first try UTF-8 and the new spec
            XGetWindowProperty(display,
                w,
                net_wm_name_atom,
                0,
                long.MaxValue,
                Bool.False,
                utf8_string_atom,
                ref actual_type_return,
                ref actual_format_return,
                ref nitems_return,
                ref bytes_after_return,
                ref data);

            // The result is accepted only if the property really is UTF8_STRING; data of any other
            // type is freed and the fallback is tried.
            if ((data != IntPtr.Zero) && (actual_type_return == utf8_string_atom))
            {
                name = ReadName(data, nitems_return);
                XFree(data);
                return Status.Success;
            }

            if (data != IntPtr.Zero)
            {
                XFree(data);
            }

            // Fallback to the older WM_NAME property, with every variable reset so nothing from
            // the first query leaks into the second.
            Atom wm_name_atom = XInternAtom(display, "WM_NAME", Bool.False);
            actual_type_return = Atom.None;
            actual_format_return = 0;
            nitems_return = 0; // number of items
            bytes_after_return = 0; // number of bytes remaining to be read in the property value; we should get 0
            data = IntPtr.Zero;

            // WM_NAME is most often a STRING, so any type is asked for.
            XGetWindowProperty(display,
                w,
                wm_name_atom,
                0,
                long.MaxValue,
                Bool.False,
                Atom.None,
                ref actual_type_return,
                ref actual_format_return,
                ref nitems_return,
                ref bytes_after_return,
                ref data);
            // Any data returned here is taken as the name whatever its actual type, and is decoded
            // as UTF-8.
            if (data != IntPtr.Zero)
            {
                name = ReadName(data, nitems_return);
                XFree(data);
                return Status.Success;
            }
            if (data != IntPtr.Zero)
            {
                XFree(data);
            }

            // Failure means neither name property produced data for this window.
            return Status.Failure;

        }


        /// <summary>
        /// length is nitems, which equals the byte count for 8-bit-format string properties.
        /// </summary>
        static string ReadName(IntPtr data, ulong length)
        {
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The children come back as an Xlib-allocated array of 8-byte window ids; each one is
        /// copied into the list before XFree. The status is passed through as returned, and the
        /// list stays empty when no children are reported.
        /// </summary>
        public static Status XQueryTree(IntPtr display, Window window, ref Window WinRootReturn, ref Window WinParentReturn, out List<Window> ChildrenReturn)
        {
            ChildrenReturn = new List<Window>();
            IntPtr pArray = IntPtr.Zero;
            UInt32 nChildren = 0;
            var r = XQueryTree(display, window, ref WinRootReturn, ref WinParentReturn, ref pArray, ref nChildren);

            for (var i = 0; i < nChildren; i++)
            {
                // A stride of 8 matches Window as a 64-bit C unsigned long on 64-bit Linux.
                var child = new Window((ulong)Marshal.ReadInt64(new IntPtr(pArray.ToInt64() + i * 8)));
                ChildrenReturn.Add(child);
            }

            if (pArray != IntPtr.Zero) XFree(pArray);

            return r;
        }

        /// <summary>
        /// Calls XQueryTree only for the parent; the root is discarded and the children array is
        /// freed.
        /// </summary>
        public static Status XQueryParent(IntPtr display, Window win, ref Window parent)
        {
            Window root = new Window(0);
            IntPtr pChildren = IntPtr.Zero;
            UInt32 nChildren = 0;
            var r = Xlib.XQueryTree(display, win, ref root, ref parent, ref pChildren, ref nChildren);
            if (pChildren != IntPtr.Zero)
            {
                Xlib.XFree(pChildren);
            }
            return r;
        }

        [DllImport("libX11.so.6")]
        public static extern void XFree(IntPtr data);

        /// <summary>
        /// Field order and sizes must match Xlib's XWindowAttributes exactly, because the struct is
        /// filled through an out parameter.
        /// </summary>
        public struct XWindowAttributes
        {
            public Int32 x, y; /* location of window */
            public UInt32 width, height; /* width and height of window */
            public Int32 border_width; /* border width of window */
            public Int32 depth; /* depth of window */
            public IntPtr visual; /* the associated visual structure */
            public Window root; /* root of screen containing window */
            public Int32 @class; /* InputOutput, InputOnly*/
            public Int32 bit_gravity; /* one of bit gravity values */
            public Int32 win_gravity; /* one of the window gravity values */
            public Int32 backing_store; /* NotUseful, WhenMapped, Always */
            public UInt64 backing_planes; /* planes to be preserved if possible */
            public UInt64 backing_pixel; /* value to be used when restoring planes */
            /// <summary>
            /// A Boolean in a marshaled struct defaults to a 4-byte value, matching Xlib's int
            /// Bool.
            /// </summary>
            public Boolean save_under; /* boolean, should bits under be saved? */
            public Colormap colormap; /* color map to be associated with window */
            public Boolean map_installed; /* boolean, is color map currently installed*/
            public MapState map_state; /* IsUnmapped, IsUnviewable, IsViewable */
            /// <summary>
            /// Int64 masks correspond to C long on 64-bit Linux.
            /// </summary>
            public Int64 all_event_masks; /* set of events all people have interest in*/
            public Int64 your_event_masks; /* my event mask */
            public Int64 do_not_propagate_mask; /* set of events that should not propagate */
            public Boolean override_redirect; /* boolean value for override-redirect */
            public IntPtr screen; /* back pointer to correct screen */
        }
        /// <summary>
        /// Values of X's predefined atoms, typed ulong to match Atom as a C unsigned long.
        /// </summary>
        public enum Atom : ulong
        {
            None = 0,
            Primary = 1,
            Secondary = 2,
            Arc = 3,
            Atom = 4,
            Bitmap = 5,
            Cardinal = 6,
            Colormap = 7,
            Cursor = 8,
            CutBuffer0 = 9,
            CutBuffer1 = 10,
            CutBuffer2 = 11,
            CutBuffer3 = 12,
            CutBuffer4 = 13,
            CutBuffer5 = 14,
            CutBuffer6 = 15,
            CutBuffer7 = 16,
            Drawable = 17,
            Font = 18,
            Integer = 19,
            Pixmap = 20,
            Point = 21,
            Rectangle = 22,
            ResourceManager = 23,
            RgbColorMap = 24,
            RgbBestMap = 25,
            RgbBlueMap = 26,
            RgbDefaultMap = 27,
            RgbGrayMap = 28,
            RgbGreenMap = 29,
            RgbRedMap = 30,
            String = 31,
            Visualid = 32,
            Window = 33,
            WmCommand = 34,
            WmHints = 35,
            WmClientMachine = 36,
            WmIconName = 37,
            WmIconSize = 38,
            WmName = 39,
            WmNormalHints = 40,
            WmSizeHints = 41,
            WmZoomHints = 42,
            MinSpace = 43,
            NormSpace = 44,
            MaxSpace = 45,
            EndSpace = 46,
            SuperscriptX = 47,
            SuperscriptY = 48,
            SubscriptX = 49,
            SubscriptY = 50,
            UnderlinePosition = 51,
            UnderlineThickness = 52,
            StrikeoutAscent = 53,
            StrikeoutDescent = 54,
            ItalicAngle = 55,
            XHeight = 56,
            QuadWidth = 57,
            Weight = 58,
            PointSize = 59,
            Resolution = 60,
            Copyright = 61,
            Notice = 62,
            FontName = 63,
            FamilyName = 64,
            FullName = 65,
            CapHeight = 66,
            WmClass = 67,
            /// <summary>
            /// LastPredefined reuses this value, 68, marking the end of the predefined atom range.
            /// </summary>
            WmTransientFor = 68,
            /* these must be last */
            LastPredefined = 68,
        }

        public enum MapState : int
        {
            IsUnmapped = 0,
            IsUnviewable = 1,
            IsViewable = 2,
        }

        /// <summary>
        /// Int-sized to match Xlib's Bool in native calls.
        /// </summary>
        public enum Bool : int
        {
            False = 0,
            True = 1
        }

    }
}
