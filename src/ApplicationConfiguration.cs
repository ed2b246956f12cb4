/*
 * Turns on visual styles and GDI+ text rendering for Windows Forms before any form is created.
 */
using System.Windows.Forms;

namespace Schedulr
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
