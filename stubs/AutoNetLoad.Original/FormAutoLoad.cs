// Stand-in for the original registration component, which is not to be had here. The panel
// embeds this library as "AutoNetLoad.Original.exe"; only the method the panel calls is written.
using Microsoft.Win32;

namespace AutoNetLoad
{
    public static class FormAutoLoad
    {
        /// <summary>
        /// Returns the key of the AutoCAD run last, such as Software\Autodesk\AutoCAD\R24.3\ACAD-7101:804,
        /// from the release's CurVer and then the product's CurVer under it.
        /// </summary>
        public static string GetAutoCADKeyName()
        {
            const string root = "Software\\Autodesk\\AutoCAD";
            using (var cad = Registry.CurrentUser.OpenSubKey(root))
            {
                var release = (string)cad.GetValue("CurVer");
                using (var releaseKey = cad.OpenSubKey(release))
                    return root + "\\" + release + "\\" + (string)releaseKey.GetValue("CurVer");
            }
        }
    }
}
