using System.Resources;

namespace ZalveRen.Resources
{
    /// <summary>
    /// The texts of Messages.resx.
    /// </summary>
    internal class Messages
    {
        static readonly ResourceManager Manager = new ResourceManager("ZalveRen.Resources.Messages", typeof(Messages).Assembly);

        /// <summary>
        /// {0} is the user the process runs as, {1} the user logged on to the session.
        /// </summary>
        internal static string warnText => Manager.GetString("warnText");

        internal static string warnCaption => Manager.GetString("warnCaption");
    }
}
