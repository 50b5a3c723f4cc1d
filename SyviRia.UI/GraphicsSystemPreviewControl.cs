/*
 * Hosts a GraphicsSystemPreview in a Windows Forms control and forwards paint, resize and mouse
 * events to it. The preview is attached after construction through SetGSPreview. Until then, or
 * inside the designer, each handler only runs its base behaviour.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Welvidor.ACADUtils;

namespace SyviRia.UI
{
    public class GraphicsSystemPreviewControl : Control
    {
        private GraphicsSystemPreview GSPreview;
        public GraphicsSystemPreviewControl()
        {
        }

        /// <summary>
        /// Can be called again to replace the preview; passing null stops all forwarding.
        /// </summary>
        public void SetGSPreview(GraphicsSystemPreview _GSPreview)
        {
            GSPreview = _GSPreview;
        }
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            if (!DesignModeUtils.IsDesignMode && GSPreview != null)
            {
                // The control draws nothing itself; each repaint is handed to the preview.
                GSPreview.RefreshView();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            if (!DesignModeUtils.IsDesignMode && GSPreview != null)
            {
                GSPreview.OnSizeChanged(Size);
            }
        }


        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!DesignModeUtils.IsDesignMode && GSPreview != null)
            {
                // Buttons are passed as three flags, and only the one matching e.Button is true.
                GSPreview.OnMouseDown(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location);
                // Taking focus on click lets this control receive later mouse wheel messages.
                Focus();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!DesignModeUtils.IsDesignMode && GSPreview != null)
            {
                GSPreview.OnMouseUp(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!DesignModeUtils.IsDesignMode && GSPreview != null)
            {
                // Unlike the other mouse handlers, movement also passes the current client size.
                GSPreview.OnMouseMove(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location, ClientRectangle.Size);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!DesignModeUtils.IsDesignMode && GSPreview != null)
            {
                // Wheel events that arrive while the pointer is outside the client area are
                // dropped.
                if (ClientRectangle.Contains(e.Location))
                {
                    GSPreview.OnMouseWheel(e.Delta);
                }
            }
        }
    }
}
