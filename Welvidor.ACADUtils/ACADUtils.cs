using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ApplicationException = Welvidor.Utils.ApplicationException;
using Color = System.Windows.Media.Color;

namespace Welvidor.ACADUtils
{
    /// <summary>
    /// Work on the active AutoCAD drawing: handles, blocks, arrows, matrices and the UCS.
    /// </summary>
    public static class ACADUtils
    {
        private static Document ActiveDocument => Application.DocumentManager.MdiActiveDocument;

        public static ObjectId GetObjectId(string handle)
        {
            return ActiveDocument.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
        }

        /// <summary>
        /// The handle of the block definition with this name, or "" when the drawing has none.
        /// </summary>
        public static string FindBlockByName(string blockName)
        {
            using (Transaction tr = ActiveDocument.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)tr.GetObject(ActiveDocument.Database.BlockTableId, OpenMode.ForRead);
                return blockTable.Has(blockName) ? blockTable[blockName].Handle.ToString() : string.Empty;
            }
        }

        /// <summary>
        /// Reads a DXF file into a new block definition of the drawing and returns the block's
        /// handle, or "" when the file cannot be read.
        /// </summary>
        public static string InsertDxfBlock(string dxfFileName, string blockName)
        {
            try
            {
                using (Database dxfDatabase = new Database(false, true))
                {
                    dxfDatabase.DxfIn(dxfFileName, null);
                    return ActiveDocument.Database.Insert(blockName, dxfDatabase, true).Handle.ToString();
                }
            }
            catch (Exception e)
            {
                new ApplicationException(string.Format("Can not insert {0}: {1}", dxfFileName, e.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// The DXF file's name without its extension, with the characters a block name may not
        /// hold replaced by "_".
        /// </summary>
        public static string GetSafeBlockNameFromDxfFileName(string dxfFileName)
        {
            string name = Path.GetFileNameWithoutExtension(dxfFileName);
            foreach (char c in "<>/\\\":;?*|,=`")
                name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// The extents of the named block's entities; false when the block is missing or empty.
        /// </summary>
        public static bool GetBlockExtentsBlockByName(string blockName, ref Point3D minPoint, ref Point3D maxPoint)
        {
            using (Transaction tr = ActiveDocument.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)tr.GetObject(ActiveDocument.Database.BlockTableId, OpenMode.ForRead);
                if (!blockTable.Has(blockName))
                    return false;

                bool found = false;
                Extents3d extents = new Extents3d();
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blockTable[blockName], OpenMode.ForRead))
                {
                    Extents3d entityExtents = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                    if (found)
                        extents.AddExtents(entityExtents);
                    else
                        extents = entityExtents;
                    found = true;
                }
                if (found)
                {
                    minPoint = new Point3D(extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z);
                    maxPoint = new Point3D(extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z);
                }
                return found;
            }
        }

        /// <summary>
        /// Adds an arrow of the given length that starts at the position and runs along the
        /// direction, its head drawn in the plane of the direction and the normal. A reversed
        /// arrow points back to the position, as air flowing into the unit.
        /// </summary>
        public static void CreateArrow(ref List<Entity> entities, Point3D position, Vector3D direction, Vector3D normal,
                                       double length, short colorIndex, bool reverse)
        {
            direction.Normalize();
            normal.Normalize();
            Point3D end = position + direction * length;
            Point3D tip = reverse ? position : end;
            Point3D headBase = tip + (reverse ? direction : -direction) * (length / 4);
            Vector3D headSide = normal * (length / 8);

            foreach (Point3D[] line in new[] { new[] { position, end }, new[] { tip, headBase + headSide }, new[] { tip, headBase - headSide } })
            {
                entities.Add(new Line(ToPoint3d(line[0]), ToPoint3d(line[1])) { ColorIndex = colorIndex });
            }
        }

        public static short GetACADColorIndexFromRGB(Color color)
        {
            return Autodesk.AutoCAD.Colors.EntityColor.LookUpAci(color.R, color.G, color.B);
        }

        /// <summary>
        /// WPF matrices act on row vectors, AutoCAD's on column vectors: each is the other transposed.
        /// </summary>
        public static Matrix3d dotNetMatrixToAcadMatrix(Matrix3D m)
        {
            return new Matrix3d(new double[] {
                m.M11, m.M21, m.M31, m.OffsetX,
                m.M12, m.M22, m.M32, m.OffsetY,
                m.M13, m.M23, m.M33, m.OffsetZ,
                m.M14, m.M24, m.M34, m.M44 });
        }

        public static Matrix3D AcadMatrixToDotNetMatrix(Matrix3d m)
        {
            double[] e = m.ToArray();
            return new Matrix3D(e[0], e[4], e[8], e[12],
                                e[1], e[5], e[9], e[13],
                                e[2], e[6], e[10], e[14],
                                e[3], e[7], e[11], e[15]);
        }

        /// <summary>
        /// Maps the part's own coordinates to world coordinates: its x axis along the direction,
        /// its z axis along the normal, its origin at the position.
        /// </summary>
        public static Matrix3D GetTransformationMatrix(Point3D position, Vector3D direction, Vector3D normal)
        {
            direction.Normalize();
            normal.Normalize();
            Vector3D y = Vector3D.CrossProduct(normal, direction);
            return new Matrix3D(direction.X, direction.Y, direction.Z, 0,
                                y.X, y.Y, y.Z, 0,
                                normal.X, normal.Y, normal.Z, 0,
                                position.X, position.Y, position.Z, 1);
        }

        /// <summary>
        /// From the current user coordinate system to world coordinates.
        /// </summary>
        public static Point3D TransformByUCS(Point3D point)
        {
            return AcadMatrixToDotNetMatrix(ActiveDocument.Editor.CurrentUserCoordinateSystem).Transform(point);
        }

        public static Vector3D TransformByUCS(Vector3D vector)
        {
            return AcadMatrixToDotNetMatrix(ActiveDocument.Editor.CurrentUserCoordinateSystem).Transform(vector);
        }

        /// <summary>
        /// Makes the drawing's current UCS, as its database holds it, the editor's again.
        /// </summary>
        public static void RestoreCurrentCoordinateSystem()
        {
            Database db = ActiveDocument.Database;
            ActiveDocument.Editor.CurrentUserCoordinateSystem = Matrix3d.AlignCoordinateSystem(
                Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                db.Ucsorg, db.Ucsxdir, db.Ucsydir, db.Ucsxdir.CrossProduct(db.Ucsydir));
        }

        /// <summary>
        /// Lets the user select objects. A cancelled or empty prompt sets Back and gives no handles.
        /// </summary>
        public static AcadHandlesList SelectObjects(string prompt, ref SelectObjectsRetVal retVal, bool singleOnly)
        {
            AcadHandlesList handles = new AcadHandlesList();
            PromptSelectionResult result = ActiveDocument.Editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = prompt, SingleOnly = singleOnly });
            if (result.Status != PromptStatus.OK)
            {
                retVal = SelectObjectsRetVal.Back;
                return handles;
            }

            retVal = SelectObjectsRetVal.Ok;
            foreach (ObjectId id in result.Value.GetObjectIds())
                handles.Add(id.Handle.ToString());
            return handles;
        }

        internal static Point3d ToPoint3d(Point3D point)
        {
            return new Point3d(point.X, point.Y, point.Z);
        }
    }
}
