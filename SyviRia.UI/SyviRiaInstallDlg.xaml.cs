/*
 * Runs a WPF dialog that lists the parts of an imported model, shows the selected part's
 * properties in a grid, previews it in an AutoCAD graphics view with airflow arrows, and offers
 * one system combo per air-flow type. The constructor wires events, and after the window loads,
 * filling the list selects a part. Each later selection change first writes the combos and height
 * text back into the previously selected part, then redraws everything through UpdatePart.
 * current_part_index is the shared cursor into data.AHU, guarded by IsPartSelected. Install copies
 * the chosen systems onto every part, saves settings and closes with DialogResult true if any part
 * is Selected.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using SyviRia.BusinessLogic;
using Microsoft.Win32;
using Welvidor.ACADUtils;
using Welvidor.CADAHU;
using Welvidor.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SyviRia.UI
{
    /// <summary>
    /// Interaction logic for SyviRiaInstallDlg.xaml
    /// </summary>
    public partial class SyviRiaInstallDlg : Window
    {
        /// <summary>
        /// Model shared with the caller: the part list (AHU), the command name, the per-type
        /// default systems (MCSelectedSystems), the default installation height, and
        /// Import/SaveSettings.
        /// </summary>
        private SyviRia_Model data;
        /// <summary>
        /// Rows bound to the info grid, cleared and refilled by UpdatePartInfo on every part
        /// change.
        /// </summary>
        private AHU_Properties dlg_properties;

        private Document acad_document;
        /// <summary>
        /// Windows Forms control hosted in GSPreviewHost; gs_preview draws into its window handle,
        /// and OnClosed disposes both.
        /// </summary>
        private GraphicsSystemPreviewControl gs_preview_control;
        private GraphicsSystemPreview gs_preview;
        
        private bool loadingPartList = false;
        /// <summary>
        /// Index into data.AHU of the part shown, or -1 when no part is selected; every reader
        /// checks it through IsPartSelected or against -1.
        /// </summary>
        private int current_part_index = -1;

        /// <summary>
        /// Entities this dialog appended to the current space for the preview: newly created block
        /// references and arrows. Arrows are appended on each preview update, so the set grows with
        /// every selection until OnClosed erases them all.
        /// </summary>
        private HashSet<Entity> created_entities = null;

        /// <summary>
        /// Static, so preview updates from every open instance of this dialog are serialized, not
        /// just those of one window.
        /// </summary>
        private static object UpdatePartACADPreview_Locker = new object();

        /// <summary>
        /// Bound from XAML through DataContext = this; visible only for the two import commands,
        /// and Hidden rather than Collapsed so the layout keeps its space.
        /// </summary>
        public Visibility UnitsCheckBoxesVisible {
            get {
                if(data != null && (data.ACAD_CommandName == "IVPR_IMPORT_PRODUCT" || data.ACAD_CommandName == "IVPR_IMPORT_COMPONENT")) {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SyviRiaInstallDlg(SyviRia_Model _data, Document _acad_document)
        {
            // Both values must be set before InitializeDialog, which reads data for the title and
            // the view-only layout.
            data = _data;
            acad_document = _acad_document;
            InitializeDialog();
        }


        /// <summary>
        /// Returns true when setup completes; any exception is shown through ErrorHandler and false
        /// is returned, which the constructor ignores.
        /// </summary>
        public bool InitializeDialog()
        {
            bool ret = false;
            try
            {
                InitializeComponent();

                //Add binding to UnitsCheckBoxesVisible property.
                this.DataContext = this;

                // For example, IVPR_IMPORT_COMPONENT gives the title suffix " - Import component";
                // any command other than the three listed gets no suffix.
                this.Title = AppConstants.GetApplicationNameVersion() + (data.ACAD_CommandName == "IVPR_IMPORT_PRODUCT" ? " - Import product" : (data.ACAD_CommandName == "IVPR_IMPORT_COMPONENT" ? " - Import component" : (data.ACAD_CommandName == "IVPR_VIEW_DATA" ? " - View data" : "")));

                // Starts on the first part when parts exist, so UpdatePartsList can select it once
                // the window has loaded.
                current_part_index = data.AHU != null && data.AHU.Count > 0 ? 0 : -1;

                dlg_properties = new AHU_Properties();

                created_entities = new HashSet<Entity>();

                gs_preview_control = new GraphicsSystemPreviewControl();
                gs_preview_control.Size = new System.Drawing.Size(100, 100);
                GSPreviewHost.Child = gs_preview_control;

                gs_preview = new GraphicsSystemPreview();
                // Init needs the control's window handle, so the control is created and placed in
                // the host first; SetGSPreview then links the control back to the preview.
                gs_preview.Init(acad_document, gs_preview_control.Handle);
                gs_preview_control.SetGSPreview(gs_preview);

                AHUPartsLV.SelectionChanged += AHUPartsListView_SelectionChanged;
                InfoValueUnitsLV.SizeChanged += InfoValueUnitsListView_SizeChanged;

                FileNameTB.Content = "";

                // View-only mode hides the file controls and Install, leaving a single Close
                // button.
                if(data.ACAD_CommandName == "IVPR_VIEW_DATA")
                {
                    FileNameTB.Visibility = FileNameBorder.Visibility = FileOpenB.Visibility = InstallB.Visibility = Visibility.Hidden;
                    CancelB.Content = "Close";
                }

                this.Loaded += OnWindowLoaded;

                ret = true;
            }
            catch (Exception e)
            {
                ErrorHandler.ShowErrorMessage(new Exception(e.Message));
            }
            return ret;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Deferred to ContextIdle so the list and the preview host are filled only after
            // layout has finished. UpdatePart is called here only when there is no part list,
            // because otherwise setting SelectedIndex in UpdatePartsList raises SelectionChanged,
            // which already calls UpdatePart.
            this.Dispatcher.BeginInvoke(new Action(() => {
                                                        UpdatePartsList();
                                                        if (data.AHU == null)
                                                        {
                                                            UpdatePart();
                                                        }
                                                    }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// The preview is disposed before the control whose handle it draws into; the drawing
        /// entities are erased last.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            dlg_properties = null;

            gs_preview.Dispose();
            gs_preview = null;

            gs_preview_control.Dispose();
            gs_preview_control = null;

            ReleaseACADEntities();

            base.OnClosed(e);
        }

        private void ReleaseACADEntities()
        {
            if (created_entities != null)
            {
                foreach (Entity entity in created_entities)
                {
                    if (entity != null)
                    {
                        // The preview's block references and arrows leave the drawing with it.
                        entity.Erase();
                        entity.Dispose();
                    }
                }
                created_entities = null;
            }
        }

        /// <summary>
        /// True only when there is a part list and the cursor lies inside it; an empty list or -1
        /// gives false.
        /// </summary>
        private bool IsPartSelected()
        {
            return
            (
                data.AHU != null &&
                current_part_index >= 0 && current_part_index < data.AHU.Count
            );
        }

        private void UpdatePartsList()
        {
            // While this flag is set, SelectionChanged writes neither the height text box into
            // Position.Z nor the system combos into the part. Without it, clearing and repopulating
            // the list would copy the stale values of another part onto the current one.
            loadingPartList = true;

            AHUPartsLV.ItemsSource = null;

            if (IsPartSelected())
            {
                AHUPartsLV.ItemsSource = data.AHU;
                AHUPartsLV.SelectedIndex = current_part_index;
                AHUPartsLV.ScrollIntoView(data.AHU[current_part_index]);
            }
            loadingPartList = false;
        }

        /// <summary>
        /// Wait cursor is restored in finally even if a step throws. Edit fields, info grid and
        /// preview are refreshed in that order, and the result is always true.
        /// </summary>
        private bool UpdatePart()
        {
            Cursor tmpCursor = this.Cursor;
            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                UpdatePartEditProperties();
                UpdatePartInfo();
                UpdatePartACADPreview();

                gs_preview_control.Focus();
            }
            finally
            {
                this.Cursor = tmpCursor;
            }
            return true;
        }

        /// <summary>
        /// Fills the five system combos and the height box from the current part, falling back to
        /// dialog-wide defaults when none is selected.
        /// </summary>
        private void UpdatePartEditProperties()
        {
            MCSystemUnitL.Content = "Unit MagiCAD system";

            // -1 marks "no part height"; a part whose Position.Z is exactly -1 also falls back to
            // data.InstallationHeight_mm below.
            double installation_height = -1;

            bool is_component = false;

            if (IsPartSelected())
            {
                IV_Produkt_Magi_Part part = data.AHU[current_part_index] as IV_Produkt_Magi_Part;

                if (part.IsComponent)
                {
                    // A component's system type comes from its first connection only, and the
                    // combo label switches to "Component System".
                    MagiCAD_AHU_Connection con = part.Connections[0] as MagiCAD_AHU_Connection;
                    SetMCSystemsCombo(MCSystemUnitL, null, MCSystemUnitCB, con.GetSystemTypeEWA());
                    MCSystemUnitL.Content = "Component System";
                    is_component = true;
                }

                installation_height = part.Position.Z;
            }

            if (!is_component)
            {
                // Units and the no-part case use the NONE type for the first combo.
                SetMCSystemsCombo(MCSystemUnitL, null, MCSystemUnitCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE);
            }

            SetMCSystemsCombo(MCSystemSupplyL, MCSystemSupplyImg, MCSystemSupplyCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY);
            SetMCSystemsCombo(MCSystemOutdoorL, MCSystemOutdoorImg, MCSystemOutdoorCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR);
            SetMCSystemsCombo(MCSystemExtractL, MCSystemExtractImg, MCSystemExtractCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT);
            SetMCSystemsCombo(MCSystemExhaustL, MCSystemExhaustImg, MCSystemExhaustCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST);

            // Editing is possible only under the two import commands with a part selected, so in
            // view mode the height box and Install stay disabled.
            bool isEnabled = IsPartSelected() && (data.ACAD_CommandName == "IVPR_IMPORT_PRODUCT" || data.ACAD_CommandName == "IVPR_IMPORT_COMPONENT");

            if (installation_height == -1)
            {
                installation_height = data.InstallationHeight_mm;
            }

            InstallationHeightL.IsEnabled = isEnabled;
            InstallationHeightTB.IsEnabled = isEnabled;
            // Written with the current culture, matching the culture-dependent double.TryParse
            // that reads it back.
            InstallationHeightTB.Text = installation_height.ToString();
            InstallB.IsEnabled = isEnabled;
        }
        private void UpdatePartInfo()
        {
            InfoValueUnitsLV.ItemsSource = null;
            dlg_properties.Clear();

            if (IsPartSelected())
            {
                IV_Produkt_Magi_Part part = data.AHU[current_part_index] as IV_Produkt_Magi_Part;
                if (part != null)
                {
                    // Unit parts show their own properties. Other parts list each connection
                    // under a header row with empty name, value and unit fields.
                    if (part.Type == IV_Produkt_Magi_Part.TYPE_UNIT)
                    {
                        if(data.AHU != null)
                            dlg_properties.AddRange(part.Properties);
                    }
                    else
                    {
                        foreach (AHU_Connection con in part.Connections)
                        {
                            dlg_properties.Add(new AHU_Property("", "Connection " + con.SystemType, "", ""));
                            dlg_properties.AddRange(con.Properties);
                        }
                    }
                }
            }
            InfoValueUnitsLV.ItemsSource = dlg_properties;
            if (dlg_properties.Count > 0)
            {
                InfoValueUnitsLV.ScrollIntoView(dlg_properties[0]);
            }
        }

        /// <summary>
        /// Builds one arrow entity per connection of the part, positioned by the block transform.
        /// The entities are not added to the drawing here; the caller appends them. A null part
        /// yields an empty list.
        /// </summary>
        private List<Entity> CreateAirflowArrows(Magi_Part part, Matrix3d block_m)
        {
            List<Entity> entities = new List<Entity>();

            if (part == null)
            {
                return entities;
            }

            // Arrow length in drawing units.
            double arrow_length = 500;

            System.Windows.Media.Media3D.Matrix3D part_matrix = ACADUtils.AcadMatrixToDotNetMatrix(block_m);

            //Create arrows for connections
            foreach (MagiCAD_AHU_Connection con in part.Connections)
            {
                // Moves the connection's position, direction and normal into world coordinates
                // using the block transform before the arrow is built from them.
                con.UpdateWCS(part_matrix, false);
                // Color is the ACAD color index derived from the system type's RGB color, and
                // IsFlowInsideUnit chooses the arrow's flow direction relative to the unit.
                ACADUtils.CreateArrow(
                    ref entities,
                    con.Position,
                    con.Direction,
                    con.Normal,
                    arrow_length,
                    ACADUtils.GetACADColorIndexFromRGB(MagiDefines.GetSystemColor(con.GetSystemTypeEWA())),
                    con.IsFlowInsideUnit()
                );
            }

            return entities;
        }

        /// <summary>
        /// Takes one of three paths. An existing handle to a block reference reuses it and its
        /// BlockTransform. An existing handle to another entity takes the transform from the part
        /// and, when custom extents are known, passes them transformed to the preview. With no
        /// handle, a block reference is created at the origin, appended to the current space, and
        /// its handle stored on the part, so the next selection of that part takes the first path.
        /// </summary>
        private void UpdatePartACADPreview()
        {
            lock (UpdatePartACADPreview_Locker)
            {
                if (!IsPartSelected())
                    return;

                gs_preview.ErasePreview();
                gs_preview.SetVisualStyle(VisualStyleType.Realistic);

                // The current space stays open for write for the whole update so new references
                // and arrows can be appended; using disposes it at the end.
                using (BlockTableRecord block_table_record = acad_document.Database.CurrentSpaceId.Open(OpenMode.ForWrite) as BlockTableRecord)
                {
                    Entity entity = null;

                    IV_Produkt_Magi_Part part = data.AHU[current_part_index] as IV_Produkt_Magi_Part;
                    if (part != null)
                    {
                        Entity new_entity = null;
                        Matrix3d m = new Matrix3d();

                        //Create new, if handle is not set
                        if (AcadHandlesList.IsRealAcadHandle(part.ACAD_Handle))
                        {
                            entity = acad_document.TransactionManager.GetObject(ACADUtils.GetObjectId(part.ACAD_Handle), OpenMode.ForRead, false) as Entity;

                            if (entity != null)
                            {
                                new_entity = entity;

                                BlockReference block = entity as BlockReference;
                                if (block != null)
                                {
                                    m = block.BlockTransform;
                                    gs_preview.AddEntity(block);
                                }
                                else
                                {
                                    var magi_com = MagiComUtils.GetMagiComUtilsInstance();
                                    m = ACADUtils.dotNetMatrixToAcadMatrix(part.GetTransformationMatrix());
                                    System.Windows.Media.Media3D.Point3D start = new System.Windows.Media.Media3D.Point3D(), end = new System.Windows.Media.Media3D.Point3D();
                                    // Extents are returned in the part's local coordinates, so
                                    // both corners are moved by the same transformation matrix
                                    // before they bound the preview.
                                    if (magi_com.GetPartCustomExtents(part.ACAD_Handle, ref start, ref end))
                                    {
                                        start = part.GetTransformationMatrix().Transform(start);
                                        end = part.GetTransformationMatrix().Transform(end);
                                        gs_preview.AddEntity(new_entity, start, end);
                                    }
                                    else
                                    {
                                        gs_preview.AddEntity(new_entity);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The "v" suffix separates the preview block's name from the name
                            // derived from the DXF file. An existing block of that name is reused;
                            // otherwise it is inserted from the application temp copy of the DXF
                            // file.
                            string temp_block_name = ACADUtils.GetSafeBlockNameFromDxfFileName(part.DxfFileName) + "v";
                            string block_id = ACADUtils.FindBlockByName(temp_block_name);
                            if (!AcadHandlesList.IsRealAcadHandle(block_id))
                            {
                                block_id = ACADUtils.InsertDxfBlock(AppConstants.GetApplicationTempFilePath(part.DxfFileName), temp_block_name);
                            }

                            if (AcadHandlesList.IsRealAcadHandle(block_id))
                            {
                                BlockReference acad_block_reference = new BlockReference(new Point3d(), ACADUtils.GetObjectId(block_id));
                                if (acad_block_reference != null)
                                {
                                    m = acad_block_reference.BlockTransform;
                                    new_entity = acad_block_reference;

                                    gs_preview.AddEntity(new_entity);
                                    created_entities.Add(new_entity);

                                    block_table_record.AppendEntity(new_entity);
                                    // Storing the handle makes later updates for this part reuse
                                    // this reference instead of inserting another one.
                                    part.ACAD_Handle = new_entity.Handle.ToString();
                                }
                            }
                        }

                        // Arrows are drawn only when some entity was shown, using the transform m
                        // set on whichever path ran.
                        if (new_entity != null)
                        {
                            //Create arrows for connections
                            List<Entity> arrow_entities = CreateAirflowArrows(part, m);
                            foreach (Entity e in arrow_entities)
                            {
                                created_entities.Add(e);
                                block_table_record.AppendEntity(e);
                                gs_preview.AddEntity(e);
                            }

                            // Looks along the negative Y axis, fits the view to the extents, then
                            // scales it by 0.8.
                            gs_preview.SetView(new System.Windows.Media.Media3D.Vector3D(0,-1,0));
                            gs_preview.ZoomExtents();
                            gs_preview.ZoomView(0.8);
                        }
                    }

                    // Only the entity opened through GetObject is closed here; created references
                    // stay tracked in created_entities.
                    if (entity != null)
                    {
                        entity.Close();
                    }
                }
                gs_preview.RefreshView();
            }
        }


        /// <summary>
        /// Chooses the bitmap for a system-type image: disabled images, and the NONE type, always
        /// get system_disabled. For example, an enabled supply image loads "/&lt;entry assembly
        /// full name&gt;;component/Resources/system_supply.bmp".
        /// </summary>
        private void SetSystemImageSource(System.Windows.Controls.Image image, MagiDefines.EWA_SystemType system_type_id)
        {
            string img = "system_disabled";
            if (image.IsEnabled)
            {
                switch (system_type_id)
                {
                case MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY:
                    img = "system_supply";
                    break;
                case MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR:
                    img = "system_outdoor";

                    break;
                case MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT:
                    img = "system_extract";

                    break;
                case MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST:
                    img = "system_exhaust";

                    break;
                }
            }

            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri("/" + InstallationInfo.GetEntryAssembly().FullName + ";component/Resources/" + img + ".bmp", UriKind.RelativeOrAbsolute);
            logo.EndInit();

            image.Source = logo;
        }

        /// <summary>
        /// Selects the part's own system for the type, or the dialog-wide default from
        /// MCSelectedSystems when the part has none. The label and image are enabled only when the
        /// part has that system type. The combo is filled only when enabled and the project has
        /// systems of that type, and a value is selected only if its ID is in the list. A
        /// component's combo is always disabled, though its label may stay enabled.
        /// </summary>
        private void SetMCSystemsCombo(Label system_label, System.Windows.Controls.Image system_image, ComboBox system_combobox, MagiDefines.EWA_SystemType system_type_id)
        {
            IV_Produkt_Magi_Part part = null;

            string selected_system_id = "";

            if (current_part_index > -1)
            {
                part = data.AHU[current_part_index] as IV_Produkt_Magi_Part;

                selected_system_id = part.GetMagiCADSystem(system_type_id);
            }

            if (selected_system_id == "")
            {
                selected_system_id = data.MCSelectedSystems[system_type_id];
            }

            bool isEnabled = false;
            if (part != null)
            {
                isEnabled = IsPartSelected() && part.HasMagiCADSystem(system_type_id);
            }

            system_label.IsEnabled = isEnabled;
            if (system_image != null)
            {
                system_image.IsEnabled = isEnabled;
                SetSystemImageSource(system_image, system_type_id);
            }


            List<MagiCAD_Project_System> systems = data.GetMCSystems(system_type_id);

            // Clearing first leaves disabled combos empty instead of showing another part's
            // systems.
            system_combobox.ItemsSource = null;

            if (isEnabled && systems != null)
            {
                system_combobox.ItemsSource = systems;
                system_combobox.DisplayMemberPath = "Title";
                system_combobox.SelectedValuePath = "ID";

                if (systems.Exists(sys => sys.ID == selected_system_id))
                {
                    system_combobox.SelectedValue = selected_system_id;
                }
            }

            if (part != null)
            {
                if (part.IsComponent)
                {
                    system_combobox.IsEnabled = false;

                    return;
                }
            }

            system_combobox.IsEnabled = isEnabled;
        }
        private void SetFromSystemComboToMCSystems(ComboBox system_combobox, MagiDefines.EWA_SystemType system_type_id, bool selection_required = false)
        {
            // A selection is stored both as the dialog-wide default and on the current part. An
            // enabled combo with no selection stops only an installation, which needs a system.
            if (system_combobox.SelectedValue != null)
            {
                string selected_system_id = system_combobox.SelectedValue.ToString();
                data.MCSelectedSystems[system_type_id] = selected_system_id;

                if (IsPartSelected())
                {
                    IV_Produkt_Magi_Part part = data.AHU[current_part_index] as IV_Produkt_Magi_Part;
                    part.SetMagiCADSystem(system_type_id, selected_system_id);
                }
            }
            else
            {
                if (system_combobox.IsEnabled && selection_required)
                {
                    throw new Welvidor.Utils.ApplicationException("MagiCAD system is not selected.");
                }
            }
        }

       
        /// <summary>
        /// Order matters: values are written back before current_part_index changes, so they go to
        /// the previously shown part. Moving from part 0 to part 2 saves the combos and height into
        /// part 0, then sets the index to 2 and reloads the controls from part 2. Component parts
        /// skip the combo write-back because their combos are disabled.
        /// </summary>
        private void AHUPartsListView_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            //Installation height handling
            IV_Produkt_Magi_Part part = null;
            if (IsPartSelected() && !loadingPartList)
            {
                part = (IV_Produkt_Magi_Part)data.AHU[current_part_index];
                if (!part.IsComponent)
                {
                    //MagiCAD Systems handling
                    SetFromSystemComboToMCSystems(MCSystemUnitCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE);
                    SetFromSystemComboToMCSystems(MCSystemSupplyCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY);
                    SetFromSystemComboToMCSystems(MCSystemOutdoorCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR);
                    SetFromSystemComboToMCSystems(MCSystemExtractCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT);
                    SetFromSystemComboToMCSystems(MCSystemExhaustCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST);
                }
            }


            // Height is written back to the previous part under the same guard as the combos.
            double installation_height = 0;
            if (!double.TryParse(InstallationHeightTB.Text, out installation_height))
            {
                new Welvidor.Utils.ApplicationException("Please, enter the installation height");
            }
            // Text that does not parse leaves the part's height as it was.
            else if (current_part_index > -1 && !loadingPartList)
            {
                ((IV_Produkt_Magi_Part)data.AHU[current_part_index]).Position.Z = installation_height;
            }

            // The index is taken only while the list has a source; when UpdatePartsList clears
            // ItemsSource the list reports -1, and skipping keeps the cursor.
            ListView list_view = sender as ListView;
            if (list_view != null)
            {
                if (list_view.ItemsSource != null)
                {
                    current_part_index = list_view.SelectedIndex;
                }
            }
            UpdatePart();
        }

        /// <summary>
        /// Gives the first column whatever width is left after the vertical scrollbar, a 10-pixel
        /// margin and every other column, with a floor of 70. For example, 400 wide with a 17-pixel
        /// scrollbar and columns of 100 and 80 leaves 400 - 17 - 10 - 180 = 193.
        /// </summary>
        private void InfoValueUnitsListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ListView lv = sender as ListView;
            GridView gView = lv.View as GridView;

            var workingWidth = lv.ActualWidth - SystemParameters.VerticalScrollBarWidth - 10;

            for (int index = 1; index < gView.Columns.Count; index++)
                workingWidth -= gView.Columns[index].ActualWidth;
            var minimumWidth = 70;

            if (workingWidth < minimumWidth)
                workingWidth = minimumWidth;

            gView.Columns[0].Width = workingWidth;

        }

        /// <summary>
        /// Lets the user pick a .zip, starting in the folder of the last imported file, and imports
        /// it. The last import path may be empty or not a valid path, in which case the empty catch
        /// leaves initial_directory empty and Directory.Exists keeps the dialog's default folder.
        /// </summary>
        private void FileOpenB_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = "IV produkt designer|*.zip";
            openFileDlg.DefaultExt = ".zip";
            openFileDlg.Multiselect = false;
            string initial_directory = string.Empty;
            try
            {
                initial_directory = Path.GetDirectoryName(data.ImportZipFile);
            }
            catch {
            }
            if(Directory.Exists(initial_directory))
            {
                openFileDlg.InitialDirectory = initial_directory;
            }
            bool? dlgresult = openFileDlg.ShowDialog();

            // Only a confirmed choice ending in ".zip", in any letter case, is imported.
            if (dlgresult == true && openFileDlg.FileName.EndsWith(".zip", true, CultureInfo.InvariantCulture))
            {
                Cursor tmpCursor = this.Cursor;
                this.Cursor = System.Windows.Input.Cursors.Wait;

                try
                {
                    // Reset before importing so that a failed import leaves no part selected.
                    current_part_index = -1;
                    // The second argument is true only under the component import command.
                    if (data.Import(openFileDlg.FileName, data.ACAD_CommandName == "IVPR_IMPORT_COMPONENT"))
                    {
                        data.SaveSettings("");
                        FileNameTB.Content = data.ImportZipFile;

                        if (data.AHU != null)
                        {
                            if (data.AHU.Count > 0)
                            {
                                current_part_index = 0;
                            }
                            // Setting SelectedIndex inside UpdatePartsList raises
                            // SelectionChanged, which redraws the new part; loadingPartList stops
                            // the old part's values from being copied onto it.
                            UpdatePartsList();
                        }
                    }
                }
                finally
                {
                    this.Cursor = tmpCursor;
                }
            }
        }

        /// <summary>
        /// Every enabled combo must have a selection and the height must parse; otherwise the
        /// thrown exception is shown in a message box below and the dialog stays open. The height
        /// is written only to the currently selected part.
        /// </summary>
        private void InstallB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //MagiCAD Systems handling
                SetFromSystemComboToMCSystems(MCSystemUnitCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, true);
                SetFromSystemComboToMCSystems(MCSystemSupplyCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY, true);
                SetFromSystemComboToMCSystems(MCSystemOutdoorCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR, true);
                SetFromSystemComboToMCSystems(MCSystemExtractCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT, true);
                SetFromSystemComboToMCSystems(MCSystemExhaustCB, MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST, true);


                double installation_height = 0;
                if (!double.TryParse(InstallationHeightTB.Text, out installation_height))
                {
                    throw new Welvidor.Utils.ApplicationException("Please, enter the installation height");
                }
                if (IsPartSelected())
                {
                    IV_Produkt_Magi_Part part = data.AHU[current_part_index] as IV_Produkt_Magi_Part;
                    part.Position.Z = installation_height;
                }

                bool somethingSelected = false;

                // Components map their one system type (the string from GetComponentSystemType)
                // onto the NONE slot, using the system chosen for that type. A type string not
                // listed leaves the component unchanged.
                foreach(AHU_Part part in data.AHU)
                {
                    IV_Produkt_Magi_Part ivp_part = part as IV_Produkt_Magi_Part;

                    if (ivp_part != null)
                    {
                        if (ivp_part.IsComponent)
                        {
                            string system_type = ivp_part.GetComponentSystemType();

                            switch (system_type)
                            {
                                case "supply":
                                    ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY]);
                                    break;
                                case "outdoor":
                                    ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR]);
                                    break;
                                case "extract":
                                    ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT]);
                                    break;
                                case "exhaust":
                                    ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST]);
                                    break;
                            }
                        }
                        else
                        {
                            // Non-component parts keep any system already set and fill each empty
                            // slot from the dialog-wide default of the same type.
                            if (ivp_part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE) == "")
                            {
                                ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE]);
                            }
                            if (ivp_part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY) == "")
                            {
                                ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY]);
                            }
                            if (ivp_part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR) == "")
                            {
                                ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR]);
                            }
                            if (ivp_part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT) == "")
                            {
                                ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT]);
                            }
                            if (ivp_part.GetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST) == "")
                            {
                                ivp_part.SetMagiCADSystem(MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST, data.MCSelectedSystems[MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST]);
                            }
                        }

                        if (ivp_part.Selected)
                        {
                            somethingSelected = true;
                        }
                    }
                }
                // Settings are saved even when no part is Selected and the dialog stays open.
                data.SaveSettings("");

                if (!somethingSelected)
                {
                    MessageBox.Show("Please, select the modules for the export", AppConstants.GetApplicationNameVersion());
                    return;
                }
                else
                {
                    
                    // Setting DialogResult to true also closes a dialog opened with ShowDialog;
                    // the caller reads it to decide whether to install.
                    this.DialogResult = true;
                    Close();
                }
            }
            catch (MagiCOMException ec)
            {
                // Caught before the general handler so errors from the COM call get their own
                // prefix.
                MessageBox.Show("Error calling MagiCAD COM: " + ec.Message, AppConstants.GetApplicationNameVersion());
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message, AppConstants.GetApplicationNameVersion());
            }
        }

        private void CancelB_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that nothing is to be installed; the parts keep any values
            // already written back.
            this.DialogResult = false;
            Close();
        }
    }
}
