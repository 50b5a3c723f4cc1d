using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace Welvidor.ACADUtils
{
    /// <summary>
    /// The plug-in's one MagiCOM connection, with the calls the business logic and the dialog
    /// make: each builds its MagiCOM call (the XML parameters where it takes them) and reads the
    /// answer. With no MagiCAD a call gives an empty or default answer. A call that MagiCAD
    /// fails throws MagiCOMException while LogErrors is on, else it gives that answer too.
    /// </summary>
    public class MagiComUtils
    {
        private static MagiComUtils instance;

        private readonly MagiCOM magiCOM = new MagiCOM();

        private MagiComUtils()
        {
        }

        public static MagiComUtils GetMagiComUtilsInstance()
        {
            if (instance == null)
                instance = new MagiComUtils();
            return instance;
        }

        public bool LogErrors
        {
            get => magiCOM.LogErrors;
            set => magiCOM.LogErrors = value;
        }

        /// <summary>
        /// True when MagiCAD is attached and its version, a packed number such as 20140400, is at
        /// least minVersion.
        /// </summary>
        public bool IsMagiCADLoaded(int minVersion)
        {
            return magiCOM.IsLoaded() && magiCOM.GetVersion() >= minVersion;
        }

        /// <summary>
        /// The systems of one system group of the MagiCAD project, for example "Ductwork".
        /// </summary>
        public List<MagiCAD_Project_System> GetSystems(string systemGroup)
        {
            List<MagiCAD_Project_System> systems = new List<MagiCAD_Project_System>();
            string results = "";
            if (Call(() => magiCOM.ManageCalculationDatabase(Xml("GetSystems", new XElement("Group", systemGroup)), out results)))
            {
                foreach (XElement system in XDocument.Parse(results).Descendants("System"))
                {
                    systems.Add(new MagiCAD_Project_System((string)system.Attribute("id"), (string)system.Attribute("title"),
                                                           (MagiDefines.EWA_SystemType)(int)system.Attribute("type")));
                }
            }
            return systems;
        }

        /// <summary>
        /// A part attribute typed string, double, Point3D or Vector3D. An empty handle reads an
        /// attribute of the drawing. A failed call that does not throw gives what MagiCOM answers
        /// then ("", 0, origin).
        /// </summary>
        public T GetPartAttribute<T>(string partHandle, string attName)
        {
            TryGetPartAttribute(partHandle, attName, out T value);
            return value;
        }

        public T GetPartAttribute<T>(string partHandle, string attName, T defaultValue)
        {
            return TryGetPartAttribute(partHandle, attName, out T value) ? value : defaultValue;
        }

        public bool IsPartOfType(string partHandle, string typeDefine)
        {
            return GetPartAttribute<string>(partHandle, "/part/type") == typeDefine;
        }

        public AcadHandlesList GetAllConnectedParts(string partHandle, bool allLevels)
        {
            return SelectParts(new XElement("Handle", partHandle), new XElement("Connected", allLevels ? "all" : "direct"));
        }

        public AcadHandlesList GetPackagePartList(string partHandle)
        {
            return SelectParts(new XElement("Handle", partHandle), new XElement("Package", "parts"));
        }

        public bool SetGeometryForCustomObject_ACAD_Block(string partHandle, string blockName)
        {
            return Call(() => magiCOM.SetPartAtt(partHandle, "/part/customobject/blockname", blockName));
        }

        public bool SetPartCustomExtents(string partHandle, Point3D minPoint, Point3D maxPoint)
        {
            return Call(() => magiCOM.SetPartAttPoint(partHandle, "/part/customextents/min", minPoint.X, minPoint.Y, minPoint.Z))
                && Call(() => magiCOM.SetPartAttPoint(partHandle, "/part/customextents/max", maxPoint.X, maxPoint.Y, maxPoint.Z));
        }

        /// <summary>
        /// The custom extents in the part's own coordinates; the points change only when both are read.
        /// A part may have none, so they are probed with error logging off, and false tells.
        /// </summary>
        public bool GetPartCustomExtents(string partHandle, ref Point3D minPoint, ref Point3D maxPoint)
        {
            bool logErrors = LogErrors;
            LogErrors = false;
            Point3D max = new Point3D();
            bool found = TryGetPartAttribute(partHandle, "/part/customextents/min", out Point3D min) &&
                         TryGetPartAttribute(partHandle, "/part/customextents/max", out max);
            LogErrors = logErrors;
            if (!found)
                return false;
            minPoint = min;
            maxPoint = max;
            return true;
        }

        /// <summary>
        /// Creates a custom object of the given custom part type and returns its handle, or "" on failure.
        /// </summary>
        public string CreateCustomObject(string systemId, Point3D position, Vector3D direction, Vector3D normal,
                                         string partType, string productCode, string layer)
        {
            string partHandle = "";
            Call(() => magiCOM.CreatePart(Xml("CreatePart",
                new XElement("Type", "EWAPART_CUSTOMOBJECT"),
                new XElement("CustomPartType", partType),
                new XElement("ProductCode", productCode),
                new XElement("SystemID", systemId),
                new XElement("Layer", layer),
                XPlacement(position, direction, normal)), out partHandle));
            return partHandle;
        }

        /// <summary>
        /// Creates one connection stub on the part for the given connections and returns its
        /// handle, or "" on failure. The flow and pressure values are those of AHU_Connection.
        /// </summary>
        public string CreateConnectionStub(string shapeId, string partHandle, int systemId, int productId, string productCode,
                                           double flow, double pressureDrop, double dpCurveFlow, double dpCurvePressure, double heatingPower,
                                           List<double> soundGeneration, List<double> soundAttenuation,
                                           List<IMagiCAD_ConnectionStub_Connection> connections)
        {
            string stubHandle = "";
            Call(() => magiCOM.CreateConnectionStub(Xml("CreateConnectionStub",
                new XElement("Shape", shapeId),
                new XElement("PartHandle", partHandle),
                new XElement("SystemID", systemId),
                new XElement("ProductID", productId),
                new XElement("ProductCode", productCode),
                new XElement("Flow", flow),
                new XElement("PressureDrop", pressureDrop),
                new XElement("DpCurveFlow", dpCurveFlow),
                new XElement("DpCurvePressure", dpCurvePressure),
                new XElement("HeatingPower", heatingPower),
                new XElement("SoundGeneration", string.Join(" ", soundGeneration.Select(v => v.ToString(CultureInfo.InvariantCulture)))),
                new XElement("SoundAttenuation", string.Join(" ", soundAttenuation.Select(v => v.ToString(CultureInfo.InvariantCulture)))),
                connections.Select(c => new XElement("Connection",
                    new XAttribute("shape", c.ShapeID),
                    new XAttribute("diameter", c.Diameter),
                    new XAttribute("width", c.Width),
                    new XAttribute("height", c.Height),
                    XPlacement(c.Position, c.Direction, c.Normal)))), out stubHandle));
            return stubHandle;
        }

        /// <summary>
        /// Packages the parts with the main part, so that they are selected, shown and moved with it.
        /// </summary>
        public bool CreateProductPackage(string mainPartHandle, AcadHandlesList partHandles, string selection,
                                         string visibility, string mainPartRole, string packageName)
        {
            return Call(() => magiCOM.ManageProductData(Xml("CreateProductPackage",
                new XElement("MainPart", new XAttribute("handle", mainPartHandle), new XAttribute("role", mainPartRole)),
                XHandles(partHandles),
                new XElement("Selection", selection),
                new XElement("Visibility", visibility),
                new XElement("Name", packageName))));
        }

        public bool ErasePart(AcadHandlesList partHandles)
        {
            return Call(() => magiCOM.ErasePart(Xml("ErasePart", XHandles(partHandles))));
        }

        /// <summary>
        /// Moves the parts so that the "from" placement lands on the "to" placement.
        /// </summary>
        public bool MovePart(AcadHandlesList partHandles, Point3D fromPosition, Vector3D fromDirection, Vector3D fromNormal,
                             Point3D toPosition, Vector3D toDirection, Vector3D toNormal)
        {
            return Call(() => magiCOM.MovePart(Xml("MovePart",
                XHandles(partHandles),
                new XElement("From",
                    XPlacement(fromPosition, fromDirection, fromNormal)),
                new XElement("To",
                    XPlacement(toPosition, toDirection, toNormal)))));
        }

        /// <summary>
        /// MagiCOM throws when MagiCAD is not attached; here, with no MagiCAD, a call counts as
        /// failed and is not made.
        /// </summary>
        private bool Call(Func<int> call)
        {
            return magiCOM.IsLoaded() && call() >= 0;
        }

        private bool TryGetPartAttribute<T>(string partHandle, string attName, out T value)
        {
            bool ok;
            if (typeof(T) == typeof(string))
            {
                string text = "";
                ok = Call(() => magiCOM.GetPartAtt(partHandle, attName, out text));
                value = (T)(object)text;
            }
            else if (typeof(T) == typeof(double))
            {
                double number = 0;
                ok = Call(() => magiCOM.GetPartAttDouble(partHandle, attName, out number));
                value = (T)(object)number;
            }
            else
            {
                ok = TryGetPartAttributePoint(partHandle, attName, out value);
            }
            return ok;
        }

        /// <summary>
        /// Point3D and Vector3D attributes; kept apart so that reading a string or a number does
        /// not need the WPF types.
        /// </summary>
        private bool TryGetPartAttributePoint<T>(string partHandle, string attName, out T value)
        {
            double x = 0, y = 0, z = 0;
            bool ok = Call(() => magiCOM.GetPartAttPoint(partHandle, attName, out x, out y, out z));
            value = typeof(T) == typeof(Vector3D) ? (T)(object)new Vector3D(x, y, z) : (T)(object)new Point3D(x, y, z);
            return ok;
        }

        private AcadHandlesList SelectParts(params object[] content)
        {
            string handleList = "";
            AcadHandlesList handles = new AcadHandlesList();
            if (Call(() => magiCOM.SelectPart(Xml("SelectPart", content), out handleList)))
                handles.AddRange(handleList.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            return handles;
        }

        private static string Xml(string command, params object[] content)
        {
            return new XElement(command, content).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement XCoordinates(string name, double x, double y, double z)
        {
            return new XElement(name, new XAttribute("x", x), new XAttribute("y", y), new XAttribute("z", z));
        }

        /// <summary>A part's placement: its position, direction and normal.</summary>
        private static XElement[] XPlacement(Point3D position, Vector3D direction, Vector3D normal)
        {
            return new[] {
                XCoordinates("Position", position.X, position.Y, position.Z),
                XCoordinates("Direction", direction.X, direction.Y, direction.Z),
                XCoordinates("Normal", normal.X, normal.Y, normal.Z) };
        }

        private static IEnumerable<XElement> XHandles(AcadHandlesList partHandles)
        {
            return partHandles.Select(handle => new XElement("Part", new XAttribute("handle", handle)));
        }
    }
}
