/*
 * These tests exercise the drawing helpers against the active document's database. They cover
 * Xrecord text stored on a line's handle, a selection that is cancelled, and inserting a block
 * from a DXF file whose name holds unsafe characters.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SyviRia.BusinessLogic;
using Welvidor.ACADUtils;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SyviRia.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// This helper commits a one-unit line to the current space and returns its handle as text;
        /// Commit comes before the using block ends, because AutoCAD aborts an uncommitted
        /// transaction when it is disposed.
        /// </summary>
        private static string AddLine()
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId id = space.AppendEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
                tr.Commit();
                return id.Handle.ToString();
            }
        }

        [Fact]
        public void XrecordKeepsLongTextAndReplacesIt()
        {
            string handle = AddLine();
            // A new entity with no record gives an empty string, not null.
            Assert.Equal("", XDataUtils.GetXrecord(handle, "SyviRia", "SyviRiaData"));

            // A 600-character value checks that long text comes back whole, and a different key
            // under the same name still reads as empty.
            string json = "{\"ProductCode\":\"" + new string('x', 600) + "\"}";
            XDataUtils.SetXrecord(handle, "SyviRia", "SyviRiaData", json);
            Assert.Equal(json, XDataUtils.GetXrecord(handle, "SyviRia", "SyviRiaData"));
            Assert.Equal("", XDataUtils.GetXrecord(handle, "SyviRia", "Other"));

            // Setting the same key again replaces the text rather than appending to it.
            XDataUtils.SetXrecord(handle, "SyviRia", "SyviRiaData", "{}");
            Assert.Equal("{}", XDataUtils.GetXrecord(handle, "SyviRia", "SyviRiaData"));
        }

        [Fact]
        public void CancelledSelectionGoesBack()
        {
            // The result starts as Ok so the test can see it change; a cancelled selection is
            // expected to report Back with an empty list of handles.
            SelectObjectsRetVal retVal = SelectObjectsRetVal.Ok;

            AcadHandlesList handles = ACADUtils.SelectObjects("Select IV Produkt module", ref retVal, true);

            Assert.Equal(SelectObjectsRetVal.Back, retVal);
            Assert.Empty(handles);
        }

        [Fact]
        public void DxfBlockIsInsertedOnceFromAnExtractedFile()
        {
            // The colon, the angle brackets and the extension are each expected to become or leave
            // an underscore, so "AHU:40<1>.dxf" gives "AHU_40_1_".
            string blockName = ACADUtils.GetSafeBlockNameFromDxfFileName("AHU:40<1>.dxf");
            Assert.Equal("AHU_40_1_", blockName);
            string dxf = AppConstants.GetApplicationTempFilePath("AHU_40_1.dxf");
            File.Delete(dxf);

            // With the file deleted first, inserting gives an empty handle and no block of that
            // name is created.
            Assert.Equal("", ACADUtils.InsertDxfBlock(dxf, blockName));
            Assert.Equal("", ACADUtils.FindBlockByName(blockName));

            // This is a minimal DXF with one empty section. The file is deleted straight after the
            // insert, so the block must already be in the drawing, and looking it up by name must
            // return the same handle.
            File.WriteAllText(dxf, "0\nSECTION\n0\nENDSEC\n0\nEOF\n");
            string handle = ACADUtils.InsertDxfBlock(dxf, blockName);
            File.Delete(dxf);

            Assert.True(AcadHandlesList.IsRealAcadHandle(handle));
            Assert.Equal(handle, ACADUtils.FindBlockByName(blockName));
        }
    }
}
