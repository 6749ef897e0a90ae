/*
 * Creates one ResourceManager over this assembly's embedded resources on first access and reuses
 * it afterwards. Reload_arrow looks up the object of that name through it and casts the result to
 * Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace SoundBiteClient.Properties
{
    /// <summary>
    /// The program's images, read from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("SoundBiteClient.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap Reload_arrow
        {
            get { return ((Bitmap)(ResourceManager.GetObject("Reload_arrow"))); }
        }
    }
}
