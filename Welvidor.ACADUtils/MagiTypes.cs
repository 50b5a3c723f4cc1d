using System.Diagnostics;
using System.Windows.Media.Media3D;

namespace Welvidor.ACADUtils
{
    /// <summary>
    /// A failed MagiCOM call, thrown by MagiCOM while LogErrors is on. Like the ApplicationException
    /// it derives from, it reports itself when it is created.
    /// </summary>
    public class MagiCOMException : Welvidor.Utils.ApplicationException
    {
        public MagiCOMException(string message, int errorCode, string lastError, string callString)
            : base(message)
        {
            Trace.WriteLine(string.Format("MagiCOM error {0} in {1}: {2}", errorCode, callString, lastError));
        }
    }

    public static class MagiQPD
    {
        /// <summary>
        /// The QPD product classes that MagiDefines translates into MagiCAD part types.
        /// </summary>
        public enum ClassID
        {
            hZoneValveType,
            hStopValveType,
            dSupplyType,
            dExtractType,
            dOutdoorType,
            dExhaustType,
            dSilencerType
        }
    }

    /// <summary>
    /// What a connection stub needs of one connection, in world coordinates and millimetres.
    /// </summary>
    public interface IMagiCAD_ConnectionStub_Connection
    {
        Point3D Position { get; }
        Vector3D Direction { get; }
        Vector3D Normal { get; }
        double Diameter { get; }
        double Width { get; }
        double Height { get; }
        int ShapeID { get; }
    }

    /// <summary>
    /// One system of the open MagiCAD project; the dialog's system lists bind to its properties.
    /// </summary>
    public class MagiCAD_Project_System
    {
        public MagiCAD_Project_System(string id, string title, MagiDefines.EWA_SystemType systemTypeID)
        {
            ID = id;
            Title = title;
            SystemTypeID = systemTypeID;
        }

        public string ID { get; }
        public string Title { get; }
        public MagiDefines.EWA_SystemType SystemTypeID { get; }
    }
}
