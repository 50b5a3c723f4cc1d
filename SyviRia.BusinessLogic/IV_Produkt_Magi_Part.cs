/*
 * Represents one imported air-handler module, either the whole unit or a single component, as a
 * part that can be placed in an AutoCAD drawing and serialized with data contracts. Setting Type
 * also sets the MagiPartType label, and IsUnit and ModuleType are derived from the same value.
 * Install is the placement path. It makes sure a drawing block built from the module's DXF file
 * exists, then creates the custom object with its connections. It then writes this part as JSON
 * into an xrecord on the entity and finally calls Move; SelectIVPart in SyviRia_Model reads that
 * xrecord back.
 */
using Welvidor.ACADUtils;
using Welvidor.CADAHU;
using Welvidor.Utils;
using System;
using System.Runtime.Serialization;

namespace SyviRia.BusinessLogic
{
    //-------------------------------------------------------------------------
    [DataContract]
    [KnownType("GetKnownTypes_IV_Produkt_Magi_Part")]
    public class IV_Produkt_Magi_Part : Magi_Part
    {
        /// <summary>
        /// These two values match the module "type" attribute in the import XML; the Type setter
        /// and IsUnit treat every value other than TYPE_UNIT as a component.
        /// </summary>
        public const int TYPE_UNIT = 0;
        public const int TYPE_COMPONENT = 1;
        /// <summary>
        /// File name taken from the module's refdxf attribute; the file itself is looked up in the
        /// application temp folder, where the import archive was extracted.
        /// </summary>
        public string DxfFileName = string.Empty;

        private int type;

        // serializable
        #region serializable part

        #region Properties

        [DataMember]
        public int Type
        {
            get { return type; }
            set 
            { 
                // Any value other than TYPE_UNIT, for example 5, gets the component label.
                type = value;

                if (type == TYPE_UNIT)
                {
                    MagiPartType = "IV-product AHU";
                }
                else
                {
                    MagiPartType = "IV-product Component";
                }
            }
        }

        #endregion

        /// <summary>
        /// Named by the KnownType attribute; the data contract serializer calls it to learn which
        /// derived types may appear when this part is serialized or deserialized.
        /// </summary>
        private static Type[] GetKnownTypes_IV_Produkt_Magi_Part()
        {
            return new Type[] 
            {
                typeof(ACAD_Part),
                typeof(Magi_Part),
                typeof(ACAD_AHU_Connection),
                typeof(MagiCAD_AHU_Connection),
                typeof(IV_Produkt_Magi_Part),
            };
        }

        #endregion

        // local methods
        public IV_Produkt_Magi_Part()
        {
        }

        public bool IsUnit
        { 
            get
            {
                return Type == TYPE_UNIT;
            }
        }

        public string ModuleType
        {
            get 
            {
                if (IsUnit)
                {
                    return "Unit";
                }
                else
                {
                    return "Component";
                }
            }
        }

        public string Description
        {
            get
            {
                // The importer sets ProductCode to the DXF file name without its extension, so
                // "AHU-01.dxf" gives "AHU-01".
                return ProductCode;
            }
        }

        //-------------------------------------------------------------------------
        private bool CreateACADBlockFromDXF()
        {
            // Works on the active document, so a drawing must be open when Install runs.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            using (Autodesk.AutoCAD.DatabaseServices.Transaction trans = doc.TransactionManager.StartTransaction())
            {
                // The block name is stored on the part before the lookup, so it is kept even when
                // the block already exists.
                CustomPartGeometry_ACAD_BlockName = ACADUtils.GetSafeBlockNameFromDxfFileName(DxfFileName);

                string BlockHandle = ACADUtils.FindBlockByName(CustomPartGeometry_ACAD_BlockName);

                // An existing block with this name is reused; the DXF is inserted only when no
                // block is found.
                if (!AcadHandlesList.IsRealAcadHandle(BlockHandle))
                {
                    if (ACADUtils.InsertDxfBlock(AppConstants.GetApplicationTempFilePath(DxfFileName), CustomPartGeometry_ACAD_BlockName) == string.Empty)
                    {
                        // The name is cleared on failure so the part does not refer to a block
                        // that was never created.
                        CustomPartGeometry_ACAD_BlockName = string.Empty;
                        trans.Abort();
                        return false;
                    }
                }

                trans.Commit();
            }

            return true;
        }

        //-------------------------------------------------------------------------
        public override bool Install()
        {
            // Nothing else is created when the block cannot be made.
            if (!CreateACADBlockFromDXF())
            {
                return false;
            }

            if (CreateCustomObjectWithConnections())
            {
                string serializedData = JSonSerializeUtils.SerializeObject(this);

                // The owner and key names must match those SelectIVPart passes to GetXrecord, or
                // placed parts can no longer be read back.
                XDataUtils.SetXrecord(ACAD_Handle, "SyviRia", "SyviRiaData", serializedData);

                // The result of Move is the result of the whole install.
                return Move();
            }

            return false;
        }

    } // class IV_Produkt_Magi_Part
}
