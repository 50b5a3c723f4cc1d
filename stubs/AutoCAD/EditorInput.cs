// STAND-IN: the Autodesk.AutoCAD.EditorInput types of AutoCAD's .NET API that the project calls,
// named and shaped as in that API. The editor has no user: every prompt and drag is cancelled.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        None,
        Error
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel
    }

    public delegate SamplerStatus DragCallback(Point3d current, ref Matrix3d transformation);

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        private SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids.ToArray());

        public int Count => ids.Length;

        public ObjectId[] GetObjectIds() => ids.ToArray();
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool SingleOnly { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status)
        {
            Status = status;
        }

        public PromptStatus Status { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status) : base(status)
        {
        }

        public SelectionSet Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status) : base(status)
        {
        }

        public Point3d Value { get; }
    }

    public class Editor
    {
        internal Editor()
        {
        }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => new PromptSelectionResult(PromptStatus.Cancel);

        /// <summary>
        /// The callback is never called, so code that builds its transformation in it does not run;
        /// AutoCAD calls it as the cursor moves.
        /// </summary>
        public PromptPointResult Drag(SelectionSet selection, string message, DragCallback callback) => new PromptPointResult(PromptStatus.Cancel);
    }
}
