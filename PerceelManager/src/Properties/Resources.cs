/*
 * Loads images embedded in the assembly through one shared ResourceManager.
 */
using System.Drawing;
using System.Resources;

namespace PerceelManager2009.Properties
{
    /// <summary>
    /// The images of Resources.resx
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            // Created on first use and then reused for every later lookup.
            get { return resourceManager ??= new ResourceManager("PerceelManager2009.Properties.Resources", typeof(Resources).Assembly); }
        }

        internal static Bitmap confirm
        {
            // A missing resource name yields null, which the cast passes through.
            get { return (Bitmap)ResourceManager.GetObject("confirm"); }
        }
    }
}
