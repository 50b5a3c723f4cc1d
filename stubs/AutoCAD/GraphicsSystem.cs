// STAND-IN: the Autodesk.AutoCAD.GraphicsInterface and GraphicsSystem types of AutoCAD's .NET API
// that the project calls, named and shaped as in that API. A view keeps its camera and its
// drawables and moves the camera as AutoCAD does; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum VisualStyleType
    {
        Flat,
        FlatWithEdges,
        Gouraud,
        GouraudWithEdges,
        Wireframe2D,
        Wireframe3D,
        Hidden,
        Basic,
        Realistic,
        Conceptual
    }

    public class VisualStyle
    {
        public VisualStyle(VisualStyleType type)
        {
            Type = type;
        }

        public VisualStyleType Type { get; set; }
    }

    public class Drawable : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD
{
    public sealed class UniqueString
    {
        private UniqueString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static UniqueString Intern(string value) => new UniqueString(value);
    }
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
    public class KernelDescriptor
    {
        private readonly List<string> requirements = new List<string>();

        public void addRequirement(UniqueString capability) => requirements.Add(capability.Value);
    }

    public class GraphicsKernel
    {
        internal GraphicsKernel()
        {
        }
    }

    public class Manager
    {
        internal Manager()
        {
        }

        public static GraphicsKernel AcquireGraphicsKernel(KernelDescriptor descriptor) => new GraphicsKernel();

        /// <summary>
        /// The kernel and window handle are ignored here and a bare Device is returned; in AutoCAD
        /// the device is bound to that window and draws into it.
        /// </summary>
        public Device CreateAutoCADDevice(GraphicsKernel kernel, IntPtr handle) => new Device();

        public Model CreateAutoCADModel(GraphicsKernel kernel) => new Model();
    }

    public class Model : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Device : IDisposable
    {
        private readonly List<View> views = new List<View>();

        public bool Add(View view)
        {
            views.Add(view);
            return true;
        }

        public bool Erase(View view) => views.Remove(view);

        public void OnSize(Size size)
        {
            foreach (View view in views)
                view.Invalidate();
        }

        public void Update()
        {
            foreach (View view in views)
                view.Update();
        }

        public void Dispose()
        {
            views.Clear();
        }
    }

    public class View : IDisposable
    {
        private readonly List<Drawable> drawables = new List<Drawable>();

        public Point3d Position { get; private set; } = new Point3d(0, 0, 1);
        public Point3d Target { get; private set; } = Point3d.Origin;
        public Vector3d UpVector { get; private set; } = Vector3d.YAxis;
        public double FieldWidth { get; private set; } = 1;
        public double FieldHeight { get; private set; } = 1;
        public VisualStyle VisualStyle { get; set; } = new VisualStyle(VisualStyleType.Wireframe2D);

        /// <summary>
        /// The model argument is ignored in this stub; in AutoCAD the drawable is added through
        /// that model.
        /// </summary>
        public bool Add(Drawable drawable, Model model)
        {
            drawables.Add(drawable);
            return true;
        }

        public bool Erase(Drawable drawable) => drawables.Remove(drawable);

        public void EraseAll() => drawables.Clear();

        public void SetView(Point3d position, Point3d target, Vector3d upVector, double fieldWidth, double fieldHeight)
        {
            Position = position;
            Target = target;
            UpVector = upVector.GetNormal();
            FieldWidth = fieldWidth;
            FieldHeight = fieldHeight;
        }

        /// <summary>Looks at the box's centre from the current direction and fits the box in the field.</summary>
        public void ZoomExtents(Point3d minPoint, Point3d maxPoint)
        {
            double size = Math.Max(minPoint.GetVectorTo(maxPoint).Length, 1e-6);
            Target = minPoint + minPoint.GetVectorTo(maxPoint) / 2;
            Position = Target + Eye.GetNormal() * size;
            FieldWidth = FieldHeight = size;
        }

        public void Zoom(double factor)
        {
            FieldWidth /= factor;
            FieldHeight /= factor;
        }

        /// <summary>Turns the camera about the target: x about the up vector, y about the view's x axis.</summary>
        public void Orbit(double x, double y)
        {
            Vector3d eye = Eye.RotateBy(x, UpVector);
            Vector3d right = UpVector.CrossProduct(eye).GetNormal();
            eye = eye.RotateBy(y, right);
            UpVector = UpVector.RotateBy(y, right);
            Position = Target + eye;
        }

        /// <summary>Moves camera and target by a vector in view coordinates (x right, y up, z to the viewer).</summary>
        public void Dolly(Vector3d vector)
        {
            Vector3d z = Eye.GetNormal();
            Vector3d x = UpVector.CrossProduct(z).GetNormal();
            Vector3d move = x * vector.X + UpVector * vector.Y + z * vector.Z;
            Position += move;
            Target += move;
        }

        public void Invalidate()
        {
        }

        /// <summary>
        /// This is empty here, so nothing is ever drawn; in AutoCAD, Update renders the view to its
        /// device.
        /// </summary>
        public void Update()
        {
        }

        public void Dispose()
        {
            drawables.Clear();
        }

        private Vector3d Eye => Target.GetVectorTo(Position);
    }
}
