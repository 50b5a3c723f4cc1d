/*
 * Holds the duct systems and installation height used when placing units, and places the selected
 * parts into the drawing. The constructor requires MagiCAD to be loaded, then reads settings from
 * the registry. Those settings map each subsystem type to a project system ID, with every ID
 * checked against the project's current systems and replaced when it no longer matches. The
 * selections can later be overwritten from an existing part, or written back to the registry.
 * InstallParts installs each selected part in AHU order and records a statistics entry for each
 * one, then flushes the statistics once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Welvidor.ACADUtils;
using Welvidor.CADAHU;
using Welvidor.Ext.Extensions;



namespace SyviRia.BusinessLogic
{
    using Welvidor.Utils;
    using Microsoft.Win32;

    /// <summary>
    /// The caller must fill AHU before calling InstallParts. MCSelectedSystems must hold all five
    /// subsystem keys before SaveSettings runs; LoadSettings and SetSelectionsByPart both fill all
    /// five.
    /// </summary>
    public class AHU_Model
    {

        public string ACAD_CommandName;

        /*
         * User Interface connected variables
         */
        

        public double InstallationHeight_mm = 250;

        /// <summary>
        /// Filled by LoadSettings from the project systems of the named kind; VerifySystemID and
        /// GetMCSystems read it, so LoadSettings must run first.
        /// </summary>
        public List<MagiCAD_Project_System> MCProjectSystems;

        /// <summary>
        /// Keyed by subsystem type; EWA_SUBSYSTEMTYPE_NONE holds the unit's own system, and the
        /// other four keys hold the supply, outdoor, exhaust and extract connection systems.
        /// </summary>
        public Dictionary<MagiDefines.EWA_SystemType, string> MCSelectedSystems;

        public AHU_Parts AHU;


        private MagiComUtils MagiComUtils;

        private MagiCADPluginStatistics.MagiCADPluginStatistics DBPluginStats { get; set; }

        /// <summary>
        /// MagiComUtils is assigned before LoadSettings because LoadSettings reads systems and the
        /// drawing's project file name through it. If the version check fails, the exception ends
        /// construction before any settings or statistics are set up.
        /// </summary>
        public AHU_Model(string _ACAD_CommandName)
        {
            ACAD_CommandName = _ACAD_CommandName;
            MagiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            if (!MagiComUtils.IsMagiCADLoaded(20140400))
            {
                throw new Exception("Please, load the MagiCAD 2014.4 or newer and open the MagiCAD project.");
            }

            LoadSettings("","Ductwork");

            DBPluginStats = new MagiCADPluginStatistics.MagiCADPluginStatistics();

            DBPluginStats.InitializeStatistics(
                  MagiCADPluginStatistics.TelemetryServer.EU
                );
        }

        /// <summary>
        /// Resolves a stored ID against the current project. An ID found in the project is kept.
        /// Otherwise the type decides the fallback: NONE takes the first project system, and any
        /// other type takes the first system of that type. For example, a stale supply ID in a
        /// project whose only supply system is "S2" gives "S2". If nothing matches, including when
        /// the project has no systems at all, the input ID is returned unchanged, so the result may
        /// name a system the project lacks.
        /// </summary>
        private string VerifySystemID(MagiDefines.EWA_SystemType system_type, string system_id)
        {
            if (MCProjectSystems.Exists(mcv => mcv.ID == system_id))
            {
                return system_id;
            }
            else if (system_type == MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE)
            {
                if (MCProjectSystems.Count > 0) return MCProjectSystems[0].ID;
            }
            else
            {
                MagiCAD_Project_System mc_system = MCProjectSystems.Find(mcv => mcv.SystemTypeID == system_type);
                if (mc_system != null) return mc_system.ID;
            }
            return system_id;
        }



        /// <summary>
        /// RegistryPath is used as a prefix on each value name, which lets different commands keep
        /// separate settings under the same key.
        /// </summary>
        public virtual void LoadSettings(string RegistryPath, string MCProjectSystemName)
        {
            MCProjectSystems = MagiComUtils.GetSystems(MCProjectSystemName); // all duct systems in MC project

            string drawing_file_path = MagiComUtils.GetPartAttribute<string>("", "/dwg/epjfilename");
            string registry_file_path = string.Empty;

            string supply_system_id = string.Empty;
            string unit_system_id = string.Empty;
            string outdoor_system_id = string.Empty;
            string exhaust_system_id = string.Empty;
            string extract_system_id = string.Empty;
            string installation_height_mm = string.Empty;

            try
            {
                // The stored project file name acts as a guard: system IDs are restored only when
                // they were saved for the project that is open now. Otherwise they stay empty and
                // VerifySystemID falls back to defaults. Any registry error is swallowed, so the
                // values read so far are kept and the rest stay empty.
                registry_file_path = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADProjectFileName", "");
                if (drawing_file_path == registry_file_path)
                {
                    unit_system_id = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Unit", "");
                    supply_system_id = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Supply", "");
                    outdoor_system_id = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Outdoor", "");
                    exhaust_system_id = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Exhaust", "");
                    extract_system_id = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Extract", "");
                }
                // The installation height is read even when the project differs, so it carries
                // over between projects.
                installation_height_mm = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "InstallationHeightMM", "");
            }
            catch { }

            // A new dictionary is created here rather than the old one being updated, so any
            // reference a caller kept to the previous selections keeps the old values.
            MCSelectedSystems = new Dictionary<MagiDefines.EWA_SystemType, string>();
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, unit_system_id);
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY, supply_system_id);
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR, outdoor_system_id);
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST, exhaust_system_id);
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT, extract_system_id);

            // TryParse writes into the field even when parsing fails. An empty or unparsable value
            // is therefore replaced with the AppConstants default string, and the line below
            // parses that string into the field. A stored "1200" ends up as 1200.
            if (string.IsNullOrEmpty(installation_height_mm) || !double.TryParse(installation_height_mm, out InstallationHeight_mm))
            {
                installation_height_mm = AppConstants.InstallationHeight_mm;
            }

            double.TryParse(installation_height_mm, out InstallationHeight_mm);
        }

        /// <summary>
        /// Saves the current project file name together with the selections, which is what lets
        /// LoadSettings later reject IDs saved for another project. Every failure is swallowed,
        /// including a missing dictionary key, and the writes after the failing one are skipped.
        /// </summary>
        public virtual void SaveSettings(string RegistryPath)
        {
            try
            {
                string drawing_file_path = MagiComUtils.GetPartAttribute<string>("", "/dwg/epjfilename");
                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADProjectFileName", drawing_file_path);

                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Unit", MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE]);
                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Supply", MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY]);
                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Outdoor", MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR]);
                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Exhaust", MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST]);
                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "MagiCADSystemID_Extract", MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT]);
                Registry.SetValue(@"HKEY_CURRENT_USER\" + AppConstants.RegistrySettings, RegistryPath + "InstallationHeightMM", InstallationHeight_mm.ToString());

            }
            catch { }
        }

        /*
         * Sets the system and installation values from the part.
         */
        public void SetSelectionsByPart(Magi_Part part)
        {
            // The NONE entry is checked against the part's own system type rather than NONE. A
            // missing ID therefore falls back to the first project system of that type, not to the
            // first system overall.
            MCSelectedSystems = new Dictionary<MagiDefines.EWA_SystemType, string>();

            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE] = VerifySystemID(part.SystemTypeID, part.SystemID);
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY, part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY));
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR, part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR));
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST, part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST));
            MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT] = VerifySystemID(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT, part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT));

            // The part's Z coordinate becomes the installation height, which replaces any value
            // loaded from the registry.
            InstallationHeight_mm = part.Position.Z;
        }

        /// <summary>
        /// Returns false when AHU holds no selected parts. Installation stops at the first part
        /// whose Install returns false; parts after it are not installed, and the failed part gets
        /// no statistics entry.
        /// </summary>
        public bool InstallParts()
        {
            bool ret = false;

            foreach (Magi_Part part in AHU)
            {
                if (part.Selected)
                {
                    ret = part.Install();
                    if (!ret) break;
                    // The part type is passed as the product code and the part's product code as
                    // the variant code.
                    AddInsertStats(part.MagiPartType, part.ProductCode);
                }
            }

            // The flush runs once after the loop, whether or not every install succeeded, so
            // entries recorded before a failure are still flushed.
            CloseStatsDB();
            

            return ret;
        }

        /*
         * Returns MagiCAD Project Systems filtered by system type.
         */
        public List<MagiCAD_Project_System> GetMCSystems(MagiDefines.EWA_SystemType System_EWA_Type_ID)
        {
            // For NONE the field itself is returned, not a copy, so changes the caller makes to
            // the list change MCProjectSystems. Other types get a new list from FindAll, which is
            // empty when nothing matches.
            if (System_EWA_Type_ID == MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE) return MCProjectSystems;
            return MCProjectSystems.FindAll(delegate(MagiCAD_Project_System sys) { return sys.SystemTypeID == System_EWA_Type_ID; } );
        }

        /// <summary>
        /// Builds one insert record with fixed discipline and class values plus the running AutoCAD
        /// major.minor version, and queues it in DBPluginStats. It is written out only when
        /// CloseStatsDB flushes.
        /// </summary>
        private void AddInsertStats(string productCode, string productVariantCode)
        {
            var discipline = "Ventilation";
            var productClass = "dFanType";
            var customClass = string.Empty;

            var stats = new MagiCADPluginStatistics.PluginStats()
            {
                ManufacturerName = "IV Produkt",
                ManufacturerId = "00000000-0000-0000-0000-000000000000",
                Platform = "AutoCAD",
                PlatformVersion = $"{Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major}.{Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Minor}",
                PluginName = AppConstants.ApplicationName,
                PluginVersion = AppConstants.GetApplicationVersion(),
                ProductCode = productCode,
                VariantCode = productVariantCode,
                Discipline = discipline,
                ProductClass = productClass,
                CustomClass = customClass
            };

            DBPluginStats.AddInsertStatistics(stats);
        }

        private void CloseStatsDB()
        {
            DBPluginStats.FlushStatistics();
        }



        /*
        * TESTING PURPOSE ONLY - MAKES DUMMY AHU UNITS
        */
        private void MakeDummy_AHU_Units()
        {
            // Builds two test parts, each with four duct connections at fixed positions and
            // directions. The flow, pressure, sound and size properties are single instances added
            // to all four connections of a part, so changing one connection's property changes it
            // on all four. The three serialization round trips run only after AHU has been filled.
            AHU = new AHU_Parts();
            for (int i = 1; i <= 2; i++)
            {
                Magi_Part part = new Magi_Part();
                part.ID = "Magi AHU unit " + i;
                part.Properties.Add(new AHU_Property("description", "AHU unit " + i, "", ""));
                part.Properties.Add(new AHU_Property("", "Unit weight", "100", "kg"));
                AHU_Property flow = new AHU_Property("Qv_set_ls", "Airflow", "1", "l/s");
                AHU_Property pressure = new AHU_Property("dp_set_Pa", "Pressure drop", "300", "Pa");
                AHU_Property sound_dB = new AHU_Property("SoundGeneration_dB", "Sound generation", "63 63 78 65 64 59 54 53", "dB");
                AHU_Property size = new AHU_Property("size", "Size", "", "mm");
                
                MagiCAD_AHU_Connection supply = null;
                MagiCAD_AHU_Connection exhaust = null;
                MagiCAD_AHU_Connection extract = null;
                MagiCAD_AHU_Connection outdoor = null;

                if (i == 1)
                {
                    part.ACAD_Handle = "4dd0";
                    outdoor = new MagiCAD_AHU_Connection("outdoor_conn", "outdoor", 1050, 450, new Point3D(-1010, 0, 262.5), new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    supply = new MagiCAD_AHU_Connection("supply_conn", "supply", 1050, 450, new Point3D(2050, 0, -262.5), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    extract = new MagiCAD_AHU_Connection("extract_conn", "extract", 1050, 450, new Point3D(1830, 0, 262.5), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    exhaust = new MagiCAD_AHU_Connection("exhaust_conn", "exhaust", 1050, 450, new Point3D(-1010, 0, -300), new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    size.Value = "1050x450";
                }
                else
                {
                    part.ACAD_Handle = "15bb";
                    outdoor = new MagiCAD_AHU_Connection("outdoor_conn", "outdoor", 1400, 800, new Point3D(0, 1000, 1689), new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    supply = new MagiCAD_AHU_Connection("supply_conn", "supply", 1400, 800, new Point3D(4520, 900, 663), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    extract = new MagiCAD_AHU_Connection("extract_conn", "extract", 1400, 800, new Point3D(220, 1000, 663), new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    exhaust = new MagiCAD_AHU_Connection("exhaust_conn", "exhaust", 1400, 800, new Point3D(4520, 1000, 1689), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), "duct");
                    size.Value = "1400x800";
                }

                supply.Properties.Add(flow);
                exhaust.Properties.Add(flow);
                extract.Properties.Add(flow);
                outdoor.Properties.Add(flow);

                supply.Properties.Add(pressure);
                exhaust.Properties.Add(pressure);
                extract.Properties.Add(pressure);
                outdoor.Properties.Add(pressure);

                supply.Properties.Add(sound_dB);
                exhaust.Properties.Add(sound_dB);
                extract.Properties.Add(sound_dB);
                outdoor.Properties.Add(sound_dB);

                supply.Properties.Add(size);
                exhaust.Properties.Add(size);
                extract.Properties.Add(size);
                outdoor.Properties.Add(size);

                part.Connections.Add(supply);
                part.Connections.Add(exhaust);
                part.Connections.Add(extract);
                part.Connections.Add(outdoor);

                AHU.Add(part);
            }

            Test_CADAHU_DataContract_Serialization();
            Test_CADAHU_XML_Serialization();
            Test_CADAHU_JSON_DataContract_Serialization();

        }

        private static string TestOutputFile = @"D:\SyviRia\exe\magi_ahu_";
        /// <summary>
        /// Round trip: writes the schema and AHU to files, reads the data back and writes it again.
        /// It returns true only when both files have identical text, and deletes only the second
        /// file.
        /// </summary>
        private bool Test_CADAHU_DataContract_Serialization()
        {
            string file = TestOutputFile + "datacontract.xml";
            string file2 = TestOutputFile + "datacontract_copy.xml";
            string schema_file = TestOutputFile + "datacontract.xsd";

            /* WRITE OBJECT */
            DataContractSerializeUtils.WriteObjectSchema<AHU_Parts>(schema_file);
            DataContractSerializeUtils.SerializeObject<AHU_Parts>(AHU, file);

            AHU_Parts part_copy = DataContractSerializeUtils.DeserializeObject<AHU_Parts>(file);

            DataContractSerializeUtils.SerializeObject<AHU_Parts>(part_copy, file2);

            bool ret = System.IO.File.ReadAllText(file) == System.IO.File.ReadAllText(file2);

            System.IO.File.Delete(file2);
            return ret;
        }

        /// <summary>
        /// Same round-trip check as the other tests, but compares the two JSON strings in memory.
        /// Only the first serialization is written to disk.
        /// </summary>
        private bool Test_CADAHU_JSON_DataContract_Serialization()
        {
            string file = TestOutputFile + "json_datacontract.txt";

            string jsonString = JSonSerializeUtils.SerializeObject<AHU_Parts>(AHU);
            System.IO.File.WriteAllText(file, jsonString);

            var jsonObj = JSonSerializeUtils.DeserializeObject<AHU_Parts>(jsonString);

            var verify = JSonSerializeUtils.SerializeObject<AHU_Parts>(jsonObj);

            return jsonString == verify;
        }

        /// <summary>
        /// The known-types list is passed to every call, both when writing and when reading.
        /// </summary>
        private bool Test_CADAHU_XML_Serialization()
        {
            string file = TestOutputFile + "xml.xml";
            string file2 = TestOutputFile + "xml_copy.xml";

            /* WRITE OBJECT */
            XmlSerializeUtils.SerializeObject<AHU_Parts>(AHU, file, Magi_Part.GetKnownTypes_Magi_Part());

            AHU_Parts part_copy = XmlSerializeUtils.DeserializeObject<AHU_Parts>(file, Magi_Part.GetKnownTypes_Magi_Part());

            XmlSerializeUtils.SerializeObject<AHU_Parts>(part_copy, file2, Magi_Part.GetKnownTypes_Magi_Part());

            bool ret = System.IO.File.ReadAllText(file) == System.IO.File.ReadAllText(file2);

            System.IO.File.Delete(file2);
            return ret;
        }
    }
}
