/*
 * Supplies the 360C name for the registry subtree and for browser lookup.
 */
namespace ZalveRen
{
    public class Chrome360CInstaller : Chrome360Installer
    {
        protected override string SubName
        {
            get { return "360C"; }
        }
    }
}
