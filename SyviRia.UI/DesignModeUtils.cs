/*
 * Reports whether code runs inside Visual Studio by checking, once, whether the host executable is
 * named devenv.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SyviRia.UI
{
    public static class DesignModeUtils
    {
        private static bool designMode = string.Equals(Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "devenv", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ignores the control; the answer is process-wide.
        /// </summary>
        public static bool IsDesignModeControl(this Control control)
        {
            return designMode;
        }

        public static bool IsDesignMode { get { return designMode; } }
    }
}
