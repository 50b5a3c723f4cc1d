/*
 * Reads an exported air-handler archive into a SyviRia_Model. Import first checks the file and
 * extracts the zip into the application temp folder, which is also where IV_Produkt_Magi_Part
 * later finds its DXF files. ImportParts then loads the XML entry, replaces model.AHU with a new
 * collection and fills it in a fixed order: general info, then presentation rows, then one part
 * per module with its connections. A missing file or an archive without XML makes Import return
 * false. Missing or malformed required XML data throws ApplicationException or a parse exception
 * instead.
 */
using Welvidor.CADAHU;
using Welvidor.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media.Media3D;
using System.Xml.XPath;
using ApplicationException = Welvidor.Utils.ApplicationException;

namespace SyviRia.BusinessLogic
{
    //-------------------------------------------------------------------------
    public class SyviRia_Import_Model
    {
        /// <summary>
        /// Its AHU collection is replaced on each parse; a null model makes Import return false.
        /// </summary>
        private SyviRia_Model model;

        //-------------------------------------------------------------------------
        public SyviRia_Import_Model(SyviRia_Model _model)
        {
            model = _model;
        }

        //-------------------------------------------------------------------------
        private Point3D ElementToPoint(XPathNavigator navigator, string element_name)
        {
            // The element is looked up relative to the given node. Its x, y and z attributes are
            // parsed with the invariant culture, so "1.5" reads the same on any locale. An absent
            // attribute yields an empty string, and double.Parse throws on it.
            XPathNavigator ElementNavigator = navigator.SelectSingleNode(element_name);

            if (ElementNavigator == null)
            {
                throw new ApplicationException(string.Format("{0}/{1} is missing.", navigator.Value, element_name));
            }

            double X = double.Parse(ElementNavigator.GetAttribute("x", ""), CultureInfo.InvariantCulture);
            double Y = double.Parse(ElementNavigator.GetAttribute("y", ""), CultureInfo.InvariantCulture);
            double Z = double.Parse(ElementNavigator.GetAttribute("z", ""), CultureInfo.InvariantCulture);

            return new Point3D(X, Y, Z);
        }

        //-------------------------------------------------------------------------
        private Vector3D ElementToVector(XPathNavigator navigator, string element_name)
        {
            // Same lookup and parsing as ElementToPoint, but the result is a direction rather than
            // a position.
            XPathNavigator ElementNavigator = navigator.SelectSingleNode(element_name);

            if (ElementNavigator == null)
            {
                throw new ApplicationException(string.Format("{0}/{1} is missing.", navigator.Value, element_name));
            }

            double X = double.Parse(ElementNavigator.GetAttribute("x", ""), CultureInfo.InvariantCulture);
            double Y = double.Parse(ElementNavigator.GetAttribute("y", ""), CultureInfo.InvariantCulture);
            double Z = double.Parse(ElementNavigator.GetAttribute("z", ""), CultureInfo.InvariantCulture);

            return new Vector3D(X, Y, Z);
        }

        //-------------------------------------------------------------------------
        private bool UnzipArchive(string TargetDirectory, string ZipFileName, out string xmlFilePath)
        {
            // When the archive holds several .xml entries, the last one extracted is the one
            // imported.
            xmlFilePath = "";

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(ZipFileName))
            {
                // Iterate over all entries in the zip file.
                // Extract each entry to the specified target directory.
                foreach (Ionic.Zip.ZipEntry e in zip)
                {
                    // Entries that would land outside the target directory are skipped.
                    if (!IsInsideDirectory(TargetDirectory, e.FileName))
                    {
                        // Skipped entries are not extracted and cannot become the XML file to
                        // import.
                        continue;
                    }

                    // Extract the entry to the target directory and overwrite existing files.
                    e.Extract(TargetDirectory, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);

                    // The comparison ignores case, so ".XML" counts as well.
                    if (Path.GetExtension(e.FileName).Equals(".xml", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The path is joined by plain concatenation, so TargetDirectory is
                        // expected to end with a directory separator.
                        xmlFilePath = TargetDirectory + e.FileName;
                    }
                }
            }

            // An archive with no .xml entry has nothing to import.
            return xmlFilePath != "";
        }

        //-------------------------------------------------------------------------
        private static bool IsInsideDirectory(string baseDirectory, string entryName)
        {
            // Both paths are resolved to full form, so ".." segments are collapsed before the
            // comparison; an empty base means the current directory. For example, with root
            // C:\tmp\, the entry "../a.txt" resolves to C:\a.txt and is rejected.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops a sibling such as C:\tmp2\ from passing as a prefix
                // match of C:\tmp.
                root += Path.DirectorySeparatorChar;
            }

            string target = Path.GetFullPath(Path.Combine(root, entryName));

            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        //-------------------------------------------------------------------------
        private void ImportGeneralInfo(ref AHU_Properties properties, XPathNavigator navigator)
        {
            if (navigator == null)
            {
                return;
            }

            // The path is absolute from the document root; when the node is missing, properties
            // stay unchanged.
            XPathNavigator NodeGeneral = navigator.SelectSingleNode("/air-handler-unit/generalinfo");

            if (NodeGeneral == null)
            {
                return;
            }

            // Keys are both the XML attribute names and the property ids; values are the display
            // names.
            Dictionary<string, string> xml_ids = new Dictionary<string, string>() {
                { "description", "Description" },
                { "air-handler-unit-term",  "Air handler unit term" },
                { "model", "Model" },
                { "fabricate", "Fabricate" }
            };

            foreach (KeyValuePair<string, string> item in xml_ids)
            {
                string attr_value = NodeGeneral.GetAttribute(item.Key, "");

                // GetAttribute returns an empty string for an absent attribute, so absent and
                // empty attributes are both skipped.
                if (!string.IsNullOrEmpty(attr_value))
                {
                    properties.Add(new AHU_Property(item.Key, item.Value, attr_value, ""));
                }
            }
        }

        //-------------------------------------------------------------------------
        private void ImportPresentationData(ref AHU_Properties properties, XPathNavigator navigator)
        {
            if (navigator == null)
            {
                return;
            }

            XPathNodeIterator rows = navigator.Select("/air-handler-unit/presentation-data/row");

            if (rows == null)
            {
                return;
            }

            foreach (XPathNavigator row in rows)
            {
                // The first cell is the name. When a row has exactly four cells, the fourth is the
                // unit; every other cell is joined with spaces into the value. Cells
                // "Fan","12","34","Pa" give name "Fan", value "12 34", unit "Pa". Three cells
                // "Fan","12","Pa" give value "12 Pa" and no unit.
                XPathNodeIterator Cells = row.Select("cell");

                int i = 1;

                string PropertyName = string.Empty;
                string PropertyValue = string.Empty;
                string PropertyUnit = string.Empty;

                foreach (XPathNavigator cell in Cells)
                {
                    if (i == 1)
                    {
                        PropertyName = cell.Value;
                    }
                    else if (i == 4 && Cells.Count == 4)
                    {
                        PropertyUnit = cell.Value;
                    }
                    else
                    {
                        PropertyValue += (PropertyValue.Length > 0 ? " " : "") + cell.Value;
                    }

                    i++;
                }

                // Rows where every part is empty are dropped; the name serves as both the id and
                // the display name.
                if (!string.IsNullOrEmpty(PropertyName) || !string.IsNullOrEmpty(PropertyValue) || !string.IsNullOrEmpty(PropertyUnit))
                {
                    properties.Add(new AHU_Property(PropertyName, PropertyName, PropertyValue, PropertyUnit));
                }
            }
        }

        //-------------------------------------------------------------------------
        private void ImportConnections(ref IV_Produkt_Magi_Part part, XPathNavigator navigator)
        {
            if (navigator == null)
            {
                return;
            }

            // Relative to the module node, so each part gets only its own connections.
            XPathNodeIterator connections = navigator.Select("connection-data/connection");

            foreach (XPathNavigator connection in connections)
            {
                MagiCAD_AHU_Connection ac = new MagiCAD_AHU_Connection();

                //<connection id = "1" systemtype = "0" connectiontype = "r" connectiontypeextra = "4" partnumber = "OPT821638" fdarate = "0" optional="2" optionalextra="10" weldingmethod="0">

                XPathNavigator node = null;

                // Every imported connection is treated as a duct connection.
                ac.ConnectionType = "duct";
                ac.ID = connection.GetAttribute("id", "");

                if (string.IsNullOrEmpty(ac.ID))
                {
                    // The id is required because the later error messages identify the connection
                    // by it.
                    throw new ApplicationException(string.Format("Connection id is missing"));
                }

                string syst_type = connection.GetAttribute("systemtype", "");

                // The export encodes the system type as a digit: 0 supply, 1 outdoor, 2 exhaust, 3
                // extract. Any other code is an error.
                switch (syst_type)
                {
                    case "0":
                        ac.SystemType = "supply";
                        break;
                    case "1":
                        ac.SystemType = "outdoor";
                        break;
                    case "2":
                        ac.SystemType = "exhaust";
                        break;
                    case "3":
                        ac.SystemType = "extract";
                        break;
                    default:
                        throw new ApplicationException(string.Format("Unknown connections system type {0} for the connection with id={1}", syst_type, ac.ID));
                }

                string connectiontype = connection.GetAttribute("connectiontype", "");

                // "r" reads width and height from the area element; "c" reads the diameter from
                // the element's text; any other code throws.
                if (connectiontype == "r")
                {
                    node = connection.SelectSingleNode("sizeattributes/area");

                    if (node != null)
                    {
                        ac.SetRectangularDimensions(double.Parse(node.GetAttribute("width", ""), CultureInfo.InvariantCulture), double.Parse(node.GetAttribute("height", ""), CultureInfo.InvariantCulture));
                        // The size text is built from Width and Height after they are set, for
                        // example "500x300" with unit mm.
                        ac.Properties.Add(new AHU_Property("size", "WidthxHeight", string.Format("{0}x{1}", ac.Width, ac.Height), "mm"));
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Rectangular area is missing for the connection with id={0}", ac.ID));
                    }
                }
                else if (connectiontype == "c")
                {
                    node = connection.SelectSingleNode("sizeattributes/diameter");

                    if (node != null)
                    {
                        ac.SetRoundDimensions(double.Parse(node.Value, CultureInfo.InvariantCulture));
                        ac.Properties.Add(new AHU_Property("size", "Diameter", ac.Diameter.ToString(), "mm"));
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Circular area is missing for the connection with id={0}", ac.ID));
                    }
                }
                else
                {
                    throw new ApplicationException(string.Format("Unknown connections type {0} for the connection with id={1}", connectiontype, ac.ID));
                }

                // The position and direction are expressed in the module's own coordinate system.
                ac.PositionInMainPartCS = ElementToPoint(connection, "insertion-point");
                ac.DirectionInMainPartCS = ElementToVector(connection, "directional-vector");

                Vector3D rotational_vector = ElementToVector(connection, "rotational-vector");

                // The normal is the cross product of the direction and the rotational vector; for
                // example, direction (1,0,0) and rotational (0,1,0) give (0,0,1).
                ac.NormalInMainPartCS = Vector3D.CrossProduct(ac.DirectionInMainPartCS, rotational_vector);

                node = connection.SelectSingleNode("sounddata");

                if (node != null)
                {
                    // The eight octave-band levels from 63 Hz to 8 kHz are joined in order with
                    // single spaces; an absent band leaves an empty slot between the spaces.
                    AHU_Property prp = new AHU_Property("SoundGeneration_dB", "Sound generation",
                        string.Format("{0} {1} {2} {3} {4} {5} {6} {7}",
                            node.GetAttribute("f63", ""),
                            node.GetAttribute("f125", ""),
                            node.GetAttribute("f250", ""),
                            node.GetAttribute("f500", ""),
                            node.GetAttribute("f1k", ""),
                            node.GetAttribute("f2k", ""),
                            node.GetAttribute("f4k", ""),
                            node.GetAttribute("f8k", "")
                        ),
                        "dB");

                    ac.Properties.Add(prp);
                }

                part.Connections.Add(ac);
            }

            // Checked after the loop, so a module with no connection elements aborts the whole
            // import.
            if (part.Connections.Count == 0)
            {
                throw new ApplicationException(string.Format("Connections not found."));
            }
        }

        //-------------------------------------------------------------------------
        private void ImportModules(ref AHU_Parts AHU, XPathNavigator navigator, bool OnlyComponents)
        {
            if (navigator == null)
            {
                return;
            }

            XPathNodeIterator modules = navigator.Select("/air-handler-unit/module");

            foreach (XPathNavigator module in modules)
            {
                // A missing or non-numeric type attribute makes int.Parse throw.
                int type = int.Parse(module.GetAttribute("type", ""));

                // type:
                // 0 - element
                // 1 - component

                if (!OnlyComponents || type == IV_Produkt_Magi_Part.TYPE_COMPONENT)
                {
                    // In a components-only import only type 1 modules are taken; otherwise every
                    // module becomes a part.
                    IV_Produkt_Magi_Part part = new IV_Produkt_Magi_Part();

                    // Parts start out selected only in a full import.
                    part.Selected = !OnlyComponents;

                    part.DxfFileName = module.GetAttribute("refdxf", "");
                    part.ProductCode = Path.GetFileNameWithoutExtension(part.DxfFileName);

                    if (string.IsNullOrEmpty(part.DxfFileName))
                    {
                        throw new ApplicationException(string.Format("refdxf is missing"));
                    }

                    // The Type setter also sets the part's MagiPartType label.
                    part.Type = type;

                    if (part.Type == IV_Produkt_Magi_Part.TYPE_COMPONENT)
                    {
                        part.IsComponent = true;
                    }

                    // Each part starts at the origin with the X axis as its direction and the Z
                    // axis as its normal.
                    part.Position = new Point3D(0.0, 0.0, 0.0);
                    part.Direction = new Vector3D(1.0, 0.0, 0.0);
                    part.Normal = new Vector3D(0.0, 0.0, 1.0);

                    ImportConnections(ref part, module);

                    if (type == IV_Produkt_Magi_Part.TYPE_UNIT)
                    {
                        // The unit part is given the AHU properties collected earlier from
                        // generalinfo and presentation-data.
                        part.Properties = AHU.Properties;
                    }

                    AHU.Add(part);
                }
            }

            // This also fires in a components-only import of a file that has no type 1 modules.
            if (AHU.Count == 0)
            {
                throw new ApplicationException(string.Format("There are no modules exported."));
            }
        }

        //-------------------------------------------------------------------------
        private bool ImportParts(string XmlFileName, bool OnlyComponents)
        {
            XPathDocument doc = new XPathDocument(XmlFileName);
            XPathNavigator navigator = doc.CreateNavigator();

            // The previous content is dropped before parsing, so an exception partway through
            // leaves the model with a partly filled AHU.
            model.AHU = new AHU_Parts();

            // Properties are filled before modules because ImportModules hands them to the unit
            // part.
            ImportGeneralInfo(ref model.AHU.Properties, navigator);
            ImportPresentationData(ref model.AHU.Properties, navigator);
            ImportModules(ref model.AHU, navigator, OnlyComponents);

            // Always true; failures surface as exceptions from the steps above.
            return true;
        }

        //-------------------------------------------------------------------------
        public bool Import(string FileName, bool OnlyComponents)
        {
            // False is returned without touching the model for a null model, an empty name or a
            // missing file.
            bool RetVal = false;

            if (model == null)
            {
                return RetVal;
            }

            if (string.IsNullOrEmpty(FileName))
            {
                return RetVal;
            }

            if (!File.Exists(FileName))
            {
                return RetVal;
            }

            string xmlFilePath = "";

            // Extracting to the temp folder is what lets CreateACADBlockFromDXF find each module's
            // DXF by file name later.
            RetVal = UnzipArchive(AppConstants.GetApplicationTempFilePath(""), FileName, out xmlFilePath);

            if (!RetVal)
            {
                return RetVal;
            }

            RetVal = ImportParts(xmlFilePath, OnlyComponents);

            return RetVal;
        }

    } // class SyviRia_Import_Model
} // namespace
