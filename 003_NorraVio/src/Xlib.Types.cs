namespace NorraVio
{
    public partial class Xlib
    {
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
