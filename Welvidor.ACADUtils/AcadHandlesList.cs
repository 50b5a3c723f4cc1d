using System.Collections.Generic;
using System.Globalization;

namespace Welvidor.ACADUtils
{
    /// <summary>
    /// AutoCAD handles as the hexadecimal strings that MagiCAD and the drawing exchange.
    /// </summary>
    public class AcadHandlesList : List<string>
    {
        public AcadHandlesList()
        {
        }

        public AcadHandlesList(string handle)
        {
            Add(handle);
        }

        /// <summary>
        /// True for a non-zero hexadecimal handle; an empty string or "0" is what a failed call
        /// hands back.
        /// </summary>
        public static bool IsRealAcadHandle(string handle)
        {
            return long.TryParse(handle, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long value) && value != 0;
        }
    }

    public enum SelectObjectsRetVal
    {
        Ok,
        Back
    }
}
