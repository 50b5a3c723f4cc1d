/*
 * Hooks a set of custom commands into AutoCAD and loads their partial menu file when the extension
 * starts. Each command routes through one shared routine that builds a model for the command name
 * and shows the installation dialog against the active document. For component import and data
 * viewing, the user first picks an existing part, and the model's selections are preset from it.
 * After the dialog is confirmed, only the two import commands install parts. Temporary files are
 * cleared when AutoCAD unloads the extension.
 */
using System;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using SyviRia.BusinessLogic;
using SyviRia.UI;
using Welvidor.ACADUtils;
using Welvidor.Utils;
using SyviRia_Model = SyviRia.BusinessLogic.SyviRia_Model;
using Exception = System.Exception;
using ApplicationException = Welvidor.Utils.ApplicationException;

namespace SyviRia.ACADApplication
{
    public class ACADCommands : IExtensionApplication
    {
        #region Metodi upravljanja aplikacijom
        /// <summary>
        /// AutoCAD calls this on load; a missing menu file is passed to ErrorHandler rather than
        /// thrown, so the commands are still registered.
        /// </summary>
        public void Initialize()
        {
            var cuixPath = AppConstants.GetCUIXFilePath();
            if (File.Exists(cuixPath))
                LoadCui(cuixPath);
            else
                ErrorHandler.ShowErrorMessage(new ApplicationException("Could not find SyviRiaMagi cuix file."));
        }

        /// <summary>
        /// AutoCAD calls this on unload.
        /// </summary>
        public void Terminate()
        {
            AppConstants.ApplicationTempFilesClear();
        }

        #endregion

        #region ACAD zajednicke metode

        private void RunSyviRiaCommand(string CommandName)
        {
            bool? DialogResult = false;
            //Dijalog za prikaz/unos podataka:
            var ivpModel = new SyviRia_Model(CommandName);
            if (ivpModel == null)
                new ApplicationException("Can not initialize SyviRia model.");
            // The second argument is true only for IVPR_IMPORT_COMPONENT, which also gets its own
            // prompt text.
            if (CommandName == "IVPR_IMPORT_COMPONENT" || CommandName == "IVPR_VIEW_DATA")
            {
                IV_Produkt_Magi_Part part =
                    ivpModel.SelectIVPart(CommandName == "IVPR_IMPORT_COMPONENT" ? "Select IV Produkt Air handling unit" : "Select IV Produkt module",
                        CommandName == "IVPR_IMPORT_COMPONENT");
                // A cancelled or empty selection ends the command before any dialog opens.
                if (part == null) return;
                ivpModel.SetSelectionsByPart(part);
                // Only component import clears the model's AHU after the selections are preset.
                if (CommandName == "IVPR_IMPORT_COMPONENT")
                    ivpModel.AHU = null;
            }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The transaction is always aborted after the dialog closes, so nothing written
            // through it during the dialog is committed.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var ivpDialog = new SyviRiaInstallDlg(ivpModel, doc);
                if (ivpDialog == null)
                {
                    tr.Abort();
                    new ApplicationException("Can not initialize SyviRia installation dialog.");
                }
                DialogResult = ivpDialog.ShowDialog();
                ivpDialog = null;
                tr.Abort();
            }
            // ShowDialog returns bool?, and only an explicit false counts as cancel; both true and
            // null continue to installation.
            if (DialogResult == false)
            {
                //otkazano je pravljenje novog proizvoda
                return;
            }
            ACADUtils.RestoreCurrentCoordinateSystem();

            // IVPR_VIEW_DATA also reaches this point but installs nothing.
            if (CommandName == "IVPR_IMPORT_PRODUCT" || CommandName == "IVPR_IMPORT_COMPONENT")
            {
                ivpModel.InstallParts();
            }
        }

        #endregion

        #region ACAD komande

        /// <summary>
        /// Shows only the exception message, titled with the application name and version.
        /// </summary>
        public static void ShowException(Exception ex)
        {
            MessageBox.Show(ex.Message, AppConstants.GetApplicationNameVersion());
        }

        [CommandMethod("IVPR_IMPORT_PRODUCT")]
        public void CommandImportProduct()
        {
            // Every command catches here, so any failure appears as a message box instead of
            // propagating into AutoCAD.
            try
            {
                RunSyviRiaCommand("IVPR_IMPORT_PRODUCT");
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
        }
                
        [CommandMethod("IVPR_IMPORT_COMPONENT")]
        public void CommandImportComponent()
        {
            try
            {
                RunSyviRiaCommand("IVPR_IMPORT_COMPONENT");
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
        }

        [CommandMethod("IVPR_VIEW_DATA")]
        public void CommandViewData()
        {
            try
            {
                RunSyviRiaCommand("IVPR_VIEW_DATA");
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
        }
        #endregion

        #region Metode za rad sa alatnim trakama
        //ucitava cui fajl u SBS
        private void LoadCui(String cuiFile)
        {
            try
            {
                try
                {
                    // Unloading first replaces a menu already loaded from the same file; on
                    // failure the pair is retried once, and a second failure is ignored.
                    Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(cuiFile);
                    Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cuiFile);
                }
                catch (Exception)
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(cuiFile);
                    Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cuiFile);
                }
            }
            catch (Exception)
            {
                return;
            }
        }
        #endregion
    }
}
