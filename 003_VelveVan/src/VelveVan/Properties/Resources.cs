/*
 * Builds the program icon from the assembly's embedded .ico stream, creating a new Icon object on
 * each read of the property.
 */
using System.Drawing;

namespace VelveVan.Properties
{
    /// <summary>The program's embedded resources.</summary>
    internal static class Resources
    {
        internal static Icon mr_system_icon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("VelveVan.Resources.mr_system_icon.ico")); }
        }
    }
}
