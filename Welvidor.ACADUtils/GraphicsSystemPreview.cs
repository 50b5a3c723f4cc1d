/*
 * Shows entities in an AutoCAD graphics-system view on a window and turns mouse input into orbit,
 * pan and zoom. Init must run first, since it creates the device, model and view that every other
 * method uses; Dispose releases them in the reverse order. Each added entity widens a running
 * bounding box, which ZoomExtents fits and ErasePreview forgets. The mouse handlers share the last
 * cursor position, so each move acts only on the step since the previous event.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.GraphicsSystem;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Welvidor.ACADUtils
{
    /// <summary>
    /// An AutoCAD graphics-system view drawn on a window, for previewing entities. A left drag
    /// orbits, a middle drag pans, the wheel zooms.
    /// </summary>
    public class GraphicsSystemPreview : IDisposable
    {
        private Device device;
        private Model model;
        private View view;
        private Extents3d extents;
        private bool hasExtents;
        private Point lastMouse;

        public void Init(Document document, IntPtr windowHandle)
        {
            KernelDescriptor descriptor = new KernelDescriptor();
            // Asks for a graphics kernel that can draw in 3D, which the orbiting view needs.
            descriptor.addRequirement(Autodesk.AutoCAD.UniqueString.Intern("3D Drawing"));
            GraphicsKernel kernel = Manager.AcquireGraphicsKernel(descriptor);
            device = document.GraphicsManager.CreateAutoCADDevice(kernel, windowHandle);
            model = document.GraphicsManager.CreateAutoCADModel(kernel);
            view = new View();
            device.Add(view);
        }

        /// <summary>An entity without extents is shown but not taken into ZoomExtents.</summary>
        public void AddEntity(Entity entity)
        {
            view.Add(entity, model);
            try
            {
                // GeometricExtents throws for entities that have no extents; the empty catch keeps
                // such an entity shown but leaves it out of the zoom box.
                AddExtents(entity.GeometricExtents);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }

        /// <summary>For an entity whose extents are known apart from it, in world coordinates.</summary>
        public void AddEntity(Entity entity, Point3D start, Point3D end)
        {
            view.Add(entity, model);
            // The box is seeded with start twice and then widened by end, so the two points may
            // come in either order.
            Extents3d entityExtents = new Extents3d(ACADUtils.ToPoint3d(start), ACADUtils.ToPoint3d(start));
            entityExtents.AddPoint(ACADUtils.ToPoint3d(end));
            AddExtents(entityExtents);
        }

        public void ErasePreview()
        {
            view.EraseAll();
            // Only the flag is reset: the next entity added replaces the old box instead of
            // widening it.
            hasExtents = false;
        }

        public void SetVisualStyle(VisualStyleType visualStyle)
        {
            view.VisualStyle = new VisualStyle(visualStyle);
        }

        /// <summary>Looks along the direction at the current target, with z up where it can be.</summary>
        public void SetView(Vector3D direction)
        {
            Vector3d look = new Vector3d(direction.X, direction.Y, direction.Z).GetNormal();
            // Looking almost straight along z would leave z useless as the up vector, so y is used
            // instead; 0.999 is about 2.6 degrees from the axis.
            Vector3d up = Math.Abs(look.Z) > 0.999 ? Vector3d.YAxis : Vector3d.ZAxis;
            // Removes the part of up that lies along the look direction, so up ends perpendicular
            // to it.
            up = (up - look * look.DotProduct(up)).GetNormal();
            // The camera keeps its distance from the target and the field size, so the zoom does
            // not change.
            double distance = view.Target.GetVectorTo(view.Position).Length;
            view.SetView(view.Target - look * distance, view.Target, up, view.FieldWidth, view.FieldHeight);
        }

        public void ZoomExtents()
        {
            if (hasExtents)
                view.ZoomExtents(extents.MinPoint, extents.MaxPoint);
        }

        public void ZoomView(double factor)
        {
            view.Zoom(factor);
        }

        public void RefreshView()
        {
            view.Invalidate();
            view.Update();
        }

        public void OnSizeChanged(Size size)
        {
            device.OnSize(size);
        }

        public void OnMouseDown(bool left, bool right, bool middle, Point location)
        {
            lastMouse = location;
        }

        public void OnMouseUp(bool left, bool right, bool middle, Point location)
        {
            lastMouse = location;
        }

        /// <summary>
        /// A drag across the whole width orbits half a turn, or pans the whole field.
        /// </summary>
        public void OnMouseMove(bool left, bool right, bool middle, Point location, Size clientSize)
        {
            // Offsets are fractions of the client size, and Max(1, ...) keeps a zero-sized window
            // from dividing by zero. A 200-pixel move in a 400-pixel-wide window gives dx 0.5,
            // which orbits a quarter turn.
            double dx = (location.X - lastMouse.X) / (double)Math.Max(1, clientSize.Width);
            double dy = (location.Y - lastMouse.Y) / (double)Math.Max(1, clientSize.Height);
            lastMouse = location;
            // Left wins over middle; with neither button, nothing changes and no redraw is made.
            if (left)
                view.Orbit(-dx * Math.PI, -dy * Math.PI);
            else if (middle)
                view.Dolly(new Vector3d(-dx * view.FieldWidth, dy * view.FieldHeight, 0));
            else
                return;
            RefreshView();
        }

        /// <summary>Each wheel notch forward zooms in by a quarter, backward zooms out.</summary>
        public void OnMouseWheel(int delta)
        {
            // A standard wheel notch is 120, so one notch forward zooms by 1.25 and one back by
            // 1/1.25 = 0.8; larger deltas compound.
            view.Zoom(Math.Pow(1.25, delta / 120.0));
            RefreshView();
        }

        public void Dispose()
        {
            device.Erase(view);
            view.Dispose();
            model.Dispose();
            device.Dispose();
        }

        private void AddExtents(Extents3d entityExtents)
        {
            if (hasExtents)
                extents.AddExtents(entityExtents);
            else
                extents = entityExtents;
            hasExtents = true;
        }
    }
}
