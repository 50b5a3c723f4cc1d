/*
 * These tests cover the plug-in's startup and shutdown, the saved import settings, the model's
 * import guards and the preview control's mouse handling, all against the single active document
 * of AutoCAD's Application. The model constructor refuses to run without MagiCAD, so the settings
 * and import tests build the model with GetUninitializedObject and set its MagiCOM field by
 * reflection. The preview test reads the preview's private view field to see how each mouse
 * gesture moves the camera.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using View = Autodesk.AutoCAD.GraphicsSystem.View;
using SyviRia.ACADApplication;
using SyviRia.BusinessLogic;
using SyviRia.UI;
using Welvidor.ACADUtils;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SyviRia.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void InitializeLoadsTheBuiltMenuOnce()
        {
            // The CUIX file has to exist already, because LoadPartialMenu throws FileNotFound for
            // a missing file; the assert message is the path, so a failure shows where it was
            // looked for.
            string cuix = AppConstants.GetCUIXFilePath();
            Assert.True(File.Exists(cuix), cuix);

            // Initialize runs twice on separate instances, and exactly one loaded entry equal to
            // the path is expected, so a second load must be skipped rather than added again.
            new ACADCommands().Initialize();
            new ACADCommands().Initialize();

            Assert.Single(Autodesk.AutoCAD.ApplicationServices.Application.LoadedPartialMenus, cuix);
        }

        [Fact]
        public void TerminateClearsTheTempFolderButKeepsAFileHeldOpen()
        {
            string loose = AppConstants.GetApplicationTempFilePath("loose.dxf");
            string held = AppConstants.GetApplicationTempFilePath("held.dxf");
            File.WriteAllText(loose, "0\nEOF\n");

            // FileShare.None keeps held.dxf locked while Terminate runs, so deleting it fails; the
            // test expects Terminate to go on and remove loose.dxf rather than stop or throw.
            using (new FileStream(held, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                new ACADCommands().Terminate();

                Assert.False(File.Exists(loose));
                Assert.True(File.Exists(held));
            }
            // The held file can only be removed once the stream above has closed it.
            File.Delete(held);
        }

        [Fact]
        public void ModelRefusesToStartWithoutMagiCAD()
        {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            Exception e = Assert.Throws<Exception>(() => new SyviRia_Model(AppConstants.ACAD_Command_ImportProduct));
            Assert.StartsWith("Please, load the MagiCAD", e.Message);
        }

        /// <summary>
        /// The model as its constructor builds it once MagiCAD is loaded: MagiCOM access and the
        /// saved settings. With no MagiCAD here the constructor itself refuses.
        /// </summary>
        private static SyviRia_Model ModelPastTheMagiCADCheck(string command)
        {
            // GetUninitializedObject skips every constructor and field initializer, which gets
            // past the MagiCAD check but leaves all fields empty, so the ones the tests need are
            // set by hand below.
            SyviRia_Model model = (SyviRia_Model)FormatterServices.GetUninitializedObject(typeof(SyviRia_Model));
            model.ACAD_CommandName = command;
            // The field is looked up on AHU_Model, not SyviRia_Model, because a non-public field
            // of a base class is not found through the derived type.
            typeof(AHU_Model).GetField("MagiComUtils", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, MagiComUtils.GetMagiComUtilsInstance());
            model.LoadSettings("", "Ductwork");
            return model;
        }

        [Fact]
        public void ImportCommandsSaveTheZipFileAndViewDataSavesNothing()
        {
            // A Guid-based name cannot match a path saved by an earlier run, so the assert below
            // only passes if this save took effect.
            string zipFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            SyviRia_Model product = ModelPastTheMagiCADCheck(AppConstants.ACAD_Command_ImportProduct);
            product.ImportZipFile = zipFile;
            product.SaveSettings("");

            // A model for the component import command is expected to read back the path saved by
            // the product import, so both import commands share one saved value.
            Assert.Equal(zipFile, ModelPastTheMagiCADCheck(AppConstants.ACAD_Command_ImportComponent).ImportZipFile);

            SyviRia_Model view = ModelPastTheMagiCADCheck(AppConstants.ACAD_Command_ViewData);
            view.ImportZipFile = "other.zip";
            // Saving under the view-data command must not overwrite the stored path: a fresh
            // view-data model still reports the product import's zip file.
            view.SaveSettings("");

            Assert.Equal(zipFile, ModelPastTheMagiCADCheck(AppConstants.ACAD_Command_ViewData).ImportZipFile);
        }

        [Fact]
        public void ImportRefusesAnEmptyNameAndAMissingFile()
        {
            SyviRia_Model model = ModelPastTheMagiCADCheck(AppConstants.ACAD_Command_ImportProduct);
            model.ImportZipFile = "previous.zip";

            // An empty name and a Guid-named path that does not exist must both make Import return
            // false and leave the previous ImportZipFile as it was.
            Assert.False(model.Import("", false));
            Assert.False(model.Import(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip"), false));
            Assert.Equal("previous.zip", model.ImportZipFile);
        }

        /// <summary>
        /// The subclass exists because OnMouseDown and the other handlers are protected. Drag
        /// presses at (20, 20), moves to (60, 50) and releases there, a drag of 40 pixels right and
        /// 30 down.
        /// </summary>
        private class MouseControl : GraphicsSystemPreviewControl
        {
            public void Drag(MouseButtons button)
            {
                OnMouseDown(new MouseEventArgs(button, 1, 20, 20, 0));
                OnMouseMove(new MouseEventArgs(button, 0, 60, 50, 0));
                OnMouseUp(new MouseEventArgs(button, 1, 60, 50, 0));
            }

            public void Wheel(int delta)
            {
                // A delta of 120 is one notch of a standard mouse wheel.
                OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 50, 50, delta));
            }
        }

        [Fact]
        public void PreviewControlOrbitsPansAndZoomsThePreview()
        {
            using (MouseControl control = new MouseControl { Size = new System.Drawing.Size(100, 100) })
            using (GraphicsSystemPreview preview = new GraphicsSystemPreview())
            {
                // Reading control.Handle creates the control's window, and that handle is what the
                // preview is initialised with.
                preview.Init(Application.DocumentManager.MdiActiveDocument, control.Handle);
                control.SetGSPreview(preview);
                View view = (View)typeof(GraphicsSystemPreview).GetField("view", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(preview);

                var position = view.Position;
                control.Drag(MouseButtons.Left);
                // A left drag must orbit, moving the camera position; a middle drag must pan,
                // moving the target; one wheel notch forward must zoom in, shrinking FieldWidth.
                Assert.NotEqual(position, view.Position);

                var target = view.Target;
                control.Drag(MouseButtons.Middle);
                Assert.NotEqual(target, view.Target);

                double fieldWidth = view.FieldWidth;
                control.Wheel(120);
                Assert.True(view.FieldWidth < fieldWidth);
            }
        }
    }
}
