/*
 * Model behind the import commands, extending AHU_Model with the path of the last imported
 * archive. That path is stored in the current user's registry next to the base settings. Import
 * delegates to SyviRia_Import_Model and records the file name only when the import succeeds.
 * SelectIVPart prompts the user to pick an entity and rebuilds the part from the JSON xrecord that
 * Install wrote. It then makes that part the model's only AHU part.
 */
using Welvidor.ACADUtils;
using Welvidor.CADAHU;
using Welvidor.Utils;
using Microsoft.Win32;

namespace SyviRia.BusinessLogic
{
    //-------------------------------------------------------------------------
    public class SyviRia_Model : AHU_Model
    {
        /// <summary>
        /// Path of the last successfully imported archive, saved under the registry value
        /// RegistryPath + "ImportZipFile".
        /// </summary>
        public string ImportZipFile = string.Empty;

        public SyviRia_Model(string _ACAD_CommandName)
            : base(_ACAD_CommandName)
        {
            // Settings are loaded with an empty registry prefix and the "Ductwork" system name.
            LoadSettings("", "Ductwork");
        }

        public override void LoadSettings(string RegistryPath, string MCProjectSystemName)
        {
            string path_ImportZipFile = string.Empty;

            // Any exception, from the base load or from the registry read, is swallowed. If the
            // key itself is absent, GetValue returns null and ImportZipFile becomes null.
            try
            {
                base.LoadSettings(RegistryPath, MCProjectSystemName);
                path_ImportZipFile = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\IV Produkt\\General\\Settings", RegistryPath + "ImportZipFile", "");
            }
            catch { }

            ImportZipFile = path_ImportZipFile;
        }


        //-------------------------------------------------------------------------
        public override void SaveSettings(string RegistryPath)
        {
            try
            {
                // Only the two import commands save settings; any other command name leaves the
                // registry untouched.
                if (ACAD_CommandName == "IVPR_IMPORT_PRODUCT"
                                   || ACAD_CommandName == "IVPR_IMPORT_COMPONENT")
                {
                    base.SaveSettings(RegistryPath);
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\IV Produkt\\General\\Settings", RegistryPath + "ImportZipFile", ImportZipFile);
                }
            }
            catch { }
        }

        //-------------------------------------------------------------------------
        /// <summary>
        /// Import IV Produkt AHU zip archive.
        /// </summary>
        public bool Import(string FileName, bool OnlyComponents)
        {
            SyviRia_Import_Model import = new SyviRia_Import_Model(this);
            bool RetVal = import.Import(FileName, OnlyComponents);

            if (RetVal)
            {
                // Recorded only after a successful import, so a failed attempt keeps the previous
                // path.
                ImportZipFile = FileName;
            }

            return RetVal;
        }

        //-------------------------------------------------------------------------
        public IV_Produkt_Magi_Part SelectIVPart(string prompt, bool only_unit)
        {
            IV_Produkt_Magi_Part IVPart = null;

            // The prompt repeats until a usable part is picked or the user chooses Back.
            while (IVPart == null)
            {
                SelectObjectsRetVal RetVal = SelectObjectsRetVal.Ok;

                AcadHandlesList Handles = ACADUtils.SelectObjects("IV Produkt MagiCAD plugin " + prompt, ref RetVal, true);

                if (RetVal == SelectObjectsRetVal.Back)
                {
                    // Back ends the loop with IVPart still null.
                    break;
                }
                else if (RetVal == SelectObjectsRetVal.Ok)
                {
                    if (Handles.Count > 0)
                    {
                        // Only the first selected entity is examined.
                        string serializedData = XDataUtils.GetXrecord(Handles[0], "SyviRia", "SyviRiaData");

                        // Entities without this xrecord are ignored, and the prompt is shown
                        // again.
                        if (serializedData.Length > 0)
                        {
                            IVPart = JSonSerializeUtils.DeserializeObject<IV_Produkt_Magi_Part>(serializedData);

                            // When only_unit is set, a component part is discarded and the user is
                            // asked again.
                            if ((IVPart != null && !only_unit) ||
                                (IVPart != null && only_unit && IVPart.IsUnit))
                            {
                                // The handle of the picked entity is attached to the rebuilt part
                                // before its MagiCAD attributes are loaded.
                                IVPart.ACAD_Handle = Handles[0];
                                IVPart.LoadMagiCADAttributes();

                                // The model's AHU is replaced by a collection holding just this
                                // part.
                                AHU = new AHU_Parts();
                                AHU.Add(IVPart);
                                break;
                            }
                            else
                            {
                                IVPart = null;
                            }
                        }
                    }
                }
            }

            return IVPart;
        }
    }
}
