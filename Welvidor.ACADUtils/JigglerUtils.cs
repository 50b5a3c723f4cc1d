/*
 * Lets the user drag drawing objects to a new place and then moves them there. Editor.Drag shows
 * them following the cursor by a displacement from the base point. Only an accepted point writes
 * that displacement to each entity, in one committed transaction.
 */
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Welvidor.ACADUtils
{
    public static class JigglerUtils
    {
        public enum JigglingResult
        {
            Success,
            Cancel
        }

        /// <summary>
        /// Lets the user drag the objects from the base point; on acceptance they are moved to the
        /// picked point, otherwise they stay where they are.
        /// </summary>
        public static JigglingResult Jigg(AcadHandlesList handles, Point3D basePoint)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Empty, zero or non-hexadecimal handles are dropped before lookup, so GetObjectId
            // only sees handles it can parse.
            ObjectId[] ids = handles.Where(AcadHandlesList.IsRealAcadHandle).Select(ACADUtils.GetObjectId).ToArray();
            Point3d from = ACADUtils.ToPoint3d(basePoint);

            PromptPointResult result = doc.Editor.Drag(SelectionSet.FromObjectIds(ids), "\nSpecify the insertion point: ",
                (Point3d current, ref Matrix3d transformation) =>
                {
                    // Runs on each cursor move; this matrix changes only the dragged image, not
                    // the entities.
                    transformation = Matrix3d.Displacement(from.GetVectorTo(current));
                    return SamplerStatus.OK;
                });
            if (result.Status != PromptStatus.OK)
                return JigglingResult.Cancel;

            // Recomputed from the picked point: with base (0,0,0) and pick (10,5,0), every object
            // moves by (10,5,0).
            Matrix3d move = Matrix3d.Displacement(from.GetVectorTo(result.Value));
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                    ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(move);
                tr.Commit();
            }
            return JigglingResult.Success;
        }
    }
}
