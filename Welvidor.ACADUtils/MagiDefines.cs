/*
 * Holds MagiCAD system constants and enums plus static lookups that turn a QPD class ID or class
 * name into an EWAPART type string, a class ID into its class name, and a system type into a
 * display colour. The three class lookups cover the same seven classes, so
 * GetTypeDefineByQPDClassName(GetQPDClassNameByQPDClassID(id)) gives the same string as
 * GetTypeDefineByQPDClassID(id) for each of them; adding a class to one switch without the others
 * breaks that match. No state is kept and the methods can be called in any order.
 */
using System;
using System.Windows.Media;

namespace Welvidor.ACADUtils
{
    public class MagiDefines
    {
        public const int EWA_SYSTEMID_OTHERS = 11;
        public const int EWA_SYSTEM_CODELEN = 8;
        public const int EWA_SYSTEM_NAMELEN = 30;

        /// <summary>
        /// Subsystem and pressure members share values with each other, so the enum is a set of
        /// overlapping codes rather than one list of distinct types.
        /// </summary>
        public enum EWA_SystemType : int
        {
            EWA_SUBSYSTEMTYPE_NONE = -1,
            EWA_SUBSYSTEMTYPE_OUTDOOR = 3,
            EWA_SUBSYSTEMTYPE_SUPPLY = 0,
            EWA_SUBSYSTEMTYPE_EXTRACT = 1,
            EWA_SUBSYSTEMTYPE_EXHAUST = 2,

            EWA_SYSTEMTYPE_HEAT = 20,
            EWA_SYSTEMTYPE_HEAT_RETURN = 21,
            EWA_SYSTEMTYPE_WATER = 30,
            EWA_SYSTEMTYPE_WATER_WARM = 31,
            EWA_SYSTEMTYPE_WATER_RETURN = 32,
            EWA_SYSTEMTYPE_SEWER = 40,
            EWA_SYSTEMTYPE_PIPING = 50,
            EWA_SYSTEMTYPE_SPRINKLER = 60,
            EWA_SYSTEMTYPE_GAS = 80,
            EWA_SYSTEMTYPE_OTHERS = 70,

            /// <summary>
            /// OVERPRESSURE equals SUPPLY (0) and UNDERPRESSURE equals EXTRACT (1), so a switch
            /// sees them as the same value; GetSystemColor returns the supply blue for OVERPRESSURE
            /// and the extract yellow for UNDERPRESSURE.
            /// </summary>
            EWA_SYSTEMTYPE_OVERPRESSURE = 0,
            EWA_SYSTEMTYPE_UNDERPRESSURE = 1
        }

        /// <summary>
        /// Members take the implicit values 0 (Round) and 1 (Rectangular).
        /// </summary>
        public enum ConnectorShapeType : int
        {
            e_ConnectorShapeType_Round,
            e_ConnectorShapeType_Rectangular
        }

        /// <summary>
        /// A class ID outside the seven cases returns an empty string, and the caller receives no
        /// exception.
        /// </summary>
        public static string GetTypeDefineByQPDClassID(MagiQPD.ClassID qpd_class_id)
        {
            switch (qpd_class_id)
            {
                case MagiQPD.ClassID.hZoneValveType:
                    return "EWAPART_ZONEVALVE";
                case MagiQPD.ClassID.hStopValveType:
                    return "EWAPART_STOPVALVE";
                case MagiQPD.ClassID.dSupplyType:
                    return "EWAPART_SUPPLY";
                case MagiQPD.ClassID.dExtractType:
                    return "EWAPART_EXTRACT";
                case MagiQPD.ClassID.dOutdoorType:
                    return "EWAPART_OUTDOOR";
                case MagiQPD.ClassID.dExhaustType:
                    return "EWAPART_EXHAUST";
                case MagiQPD.ClassID.dSilencerType:
                    return "EWAPART_SILENCER";
                default:
                    _ = new ArgumentException("GetTypeDefineByQPDClassName: Unknown qpd class id " + qpd_class_id.ToString());
                    return "";
            }
        }

        /// <summary>
        /// The string match is exact and case-sensitive, so "dsupplytype" returns an empty string;
        /// a null name also falls to the default and returns an empty string.
        /// </summary>
        public static string GetTypeDefineByQPDClassName(string qpd_class_name)
        {
            switch (qpd_class_name)
            {
                case "hZoneValveType":
                    return "EWAPART_ZONEVALVE";
                case "hStopValveType":
                    return "EWAPART_STOPVALVE";
                case "dSupplyType":
                    return "EWAPART_SUPPLY";
                case "dExtractType":
                    return "EWAPART_EXTRACT";
                case "dOutdoorType":
                    return "EWAPART_OUTDOOR";
                case "dExhaustType":
                    return "EWAPART_EXHAUST";
                case "dSilencerType":
                    return "EWAPART_SILENCER";
                default:
                    _ = new ArgumentException("GetTypeDefineByQPDClassName: Unknown qpd class " + qpd_class_name);
                    return "";
            }
        }

        /// <summary>
        /// The returned names are the exact case labels that GetTypeDefineByQPDClassName accepts.
        /// </summary>
        public static string GetQPDClassNameByQPDClassID(MagiQPD.ClassID qpd_class_id)
        {
            switch (qpd_class_id)
            {
                case MagiQPD.ClassID.hZoneValveType:
                    return "hZoneValveType";
                case MagiQPD.ClassID.hStopValveType:
                    return "hStopValveType";
                case MagiQPD.ClassID.dSupplyType:
                    return "dSupplyType";
                case MagiQPD.ClassID.dExtractType:
                    return "dExtractType";
                case MagiQPD.ClassID.dOutdoorType:
                    return "dOutdoorType";
                case MagiQPD.ClassID.dExhaustType:
                    return "dExhaustType";
                case MagiQPD.ClassID.dSilencerType:
                    return "dSilencerType";
                default:
                    _ = new ArgumentException("GetQPDClassNameByQPDClassID: Unknown qpd class " + qpd_class_id.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Only the four subsystem values get a colour; NONE, every heating, water and other system
        /// type falls to white, for example EWA_SYSTEMTYPE_HEAT (20) returns RGB 255,255,255.
        /// </summary>
        public static Color GetSystemColor(EWA_SystemType system_type)
        {
            switch (system_type)
            {
                case EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY:
                    return Color.FromRgb(0, 114, 206);
                case EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST:
                    return Color.FromRgb(54, 36, 00);
                case EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR:
                    return Color.FromRgb(67, 176, 42);
                case EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT:
                    return Color.FromRgb(254, 223, 00);
                default:
                    return Color.FromRgb(255, 255, 255);
            }
        }
    }
}
