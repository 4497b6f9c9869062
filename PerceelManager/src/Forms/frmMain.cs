/*
 * Main window for the controller's current source, PC or USB. It lists either KML fields with
 * their operations indented beneath, or the files of the setup's import mode, and offers select,
 * rename, copy, delete and setup. Copy and delete run on a BackgroundWorker that hands the work to
 * the Controller; when it completes, the list is rebuilt from the controller. Selection lives in
 * the Selected flags of the field and operation objects, and the list box is re-synced from them
 * after every click. Dropbox status events are marshalled through DoOnUIThread before they touch a
 * label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Mivatix.Common;
using PerceelManager2009.Classes;
using PerceelManager2009.Components;

namespace PerceelManager2009.Forms
{
    /// <summary>
    /// The main window: the fields of the current source with their operations
    /// </summary>
    public class frmMain : Form
    {
        private readonly Controller controller;
        private Panel panel1;
        private CustomLabel lblName;
        private CustomLabel lblDate;
        private CustomLabel lblArea;
        private CustomListbox lstFields;
        private TextBox txtName;
        private CustomLabel lblDropbox;
        private ProgressBar progressBar;
        private Button btnSourcePC;
        private Button btnSourceUSB;
        /// <summary>
        /// ReportProgress throws unless WorkerReportsProgress is true, and the progress bar depends
        /// on those reports.
        /// </summary>
        private readonly BackgroundWorker worker = new() { WorkerReportsProgress = true };
        private readonly Dropbox dropbox = new();
        /// <summary>
        /// Set while the handler rewrites the list's selection, so the SelectedIndexChanged events
        /// raised by SetSelected return at once.
        /// </summary>
        private bool updatingSelection;
        /// <summary>
        /// Guid.Empty means there is nothing to rename; otherwise it holds the item most recently
        /// selected.
        /// </summary>
        private Guid renameGuid;
        /// <summary>
        /// Copy of the selected items taken on the UI thread before the worker starts, so the
        /// worker never reads the list box itself.
        /// </summary>
        private ArrayList importSelection;

        public frmMain(Controller controller)
        {
            InitializeComponent();
            this.controller = controller;

            controller.SetUiReference(this);
            controller.EnterFullScreen(this);
        }

        /// <summary>
        /// Runs the action on the window's thread (the Controller calls it from a BackgroundWorker too)
        /// </summary>
        public void DoOnUIThread(Action action)
        {
            // Invoke is synchronous: the calling thread waits until the action has finished on the
            // window's thread.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            FillFieldList();
            // The handler is attached before Start, so a status raised while Start runs is not
            // missed.
            dropbox.DropboxStatusChanged += status => DoOnUIThread(() => ShowDropboxStatus(status));
            dropbox.Start(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Common));
        }

        private void ShowDropboxStatus(DropboxStatus status)
        {
            // The resource key is built from the enum name, for example "lblDropboxUpToDate".
            lblDropbox.Text = string.Format("{0}: {1}", Constants.NAME_DROPBOX, Controller.GetResourceString("lblDropbox" + status));
        }

        /// <summary>
        /// Lists the KML fields of the controller's current source, each with its operations under it
        /// </summary>
        private void FillFieldList()
        {
            // The button of the active source is highlighted.
            btnSourcePC.BackColor = controller.CurrentSource == Source.PC ? Color.LightSkyBlue : SystemColors.Control;
            btnSourceUSB.BackColor = controller.CurrentSource == Source.USB ? Color.LightSkyBlue : SystemColors.Control;
            // The list is replaced before GetKMLFiles; the loop below reads the filled list back
            // from controller.KmlFields.
            controller.KmlFields = new List<KMLField>();
            // BeginUpdate and EndUpdate stop repainting while many items are added.
            lstFields.BeginUpdate();
            lstFields.Items.Clear();
            if (controller.IsKmlCollection)
            {
                controller.GetKMLFiles();
                // Each field's operations follow it directly, so list order encodes the tree and
                // DrawItem only has to indent operations.
                foreach (KMLField field in controller.KmlFields)
                {
                    lstFields.Items.Add(field);
                    if (field.Operations != null)
                        foreach (KMLOperation operation in field.Operations)
                            lstFields.Items.Add(operation);
                }
            }
            else
            {
                IList importFiles = controller.GetImportFiles();
                if (importFiles != null)
                    foreach (object file in importFiles)
                        lstFields.Items.Add(file);
            }
            lstFields.EndUpdate();

            if (controller.corruptedFiles != null && controller.corruptedFiles.Count > 0)
            {
                string message = Controller.GetResourceString("msgCorruptedFiles") + Environment.NewLine + string.Join(Environment.NewLine, controller.corruptedFiles);
                using (frmMessageBox messageBox = new(message, false, Controller.UseSelvodexLayout))
                    messageBox.ShowDialog();
                // Cleared after showing, so the next refresh does not report the same files again.
                controller.corruptedFiles.Clear();
            }
        }

        /// <summary>
        /// A field row (de)selects the field with its operations; an operation row the operation, and selects its field
        /// </summary>
        private void lstFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            // In MultiSimple mode a click toggles one item, so the first index where the list box
            // differs from the object's Selected flag is the clicked item. Example: the model has
            // only the field at 0 selected and the user clicks the operation at 2; indices 0 and 1
            // match, index 2 differs, so item is that operation and select is true. If nothing
            // differs, item is null and only the re-sync below runs.
            if (updatingSelection || !controller.IsKmlCollection)
                return;
            int i = 0;
            while (i < lstFields.Items.Count && lstFields.GetSelected(i) == IsSelected(lstFields.Items[i]))
                i++;
            object item = i < lstFields.Items.Count ? lstFields.Items[i] : null;
            bool select = item != null && lstFields.GetSelected(i);
            // A field drags all of its operations to the same state; the name of a newly selected
            // item goes to the rename box.
            if (item is KMLField field)
            {
                controller.UpdateKMLFile(field.Guid, select);
                if (field.Operations != null)
                    foreach (KMLOperation operation in field.Operations)
                        controller.UpdateKMLOperation(operation.Guid, select);
                SetRenameItem(select, field.Guid, field.Name);
            }
            else if (item is KMLOperation operation)
            {
                controller.UpdateKMLOperation(operation.Guid, select);
                // Selecting an operation also selects its field, while deselecting one leaves the
                // field selected.
                if (select)
                    controller.UpdateKMLFile(operation.ParentGuid, true);
                SetRenameItem(select, operation.Guid, operation.Name);
            }

            // Rewrites every row from the model, which shows the cascaded changes on screen.
            updatingSelection = true;
            for (i = 0; i < lstFields.Items.Count; i++)
                lstFields.SetSelected(i, IsSelected(lstFields.Items[i]));
            updatingSelection = false;
        }

        private static bool IsSelected(object item)
        {
            // Anything that is not a KMLField is cast to KMLOperation; the handler calls this only
            // for KML lists.
            return item is KMLField field ? field.Selected : ((KMLOperation)item).Selected;
        }

        private void SetRenameItem(bool select, Guid guid, string name)
        {
            // A deselect keeps the previous rename target.
            if (!select)
                return;
            renameGuid = guid;
            txtName.Text = name;
        }

        private void btnSource_Click(object sender, EventArgs e)
        {
            controller.CurrentSource = sender == btnSourcePC ? Source.PC : Source.USB;
            FillFieldList();
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            // A click while the worker is busy starts no second run.
            importSelection = new ArrayList(lstFields.SelectedItems);
            if (!worker.IsBusy)
                worker.RunWorkerAsync(ProcessAction.Copy);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (!worker.IsBusy)
                worker.RunWorkerAsync(ProcessAction.Delete);
        }

        /// <summary>
        /// Delete, copy to the other source, or from the PC the export of the setup's mode
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; each controller method receives the worker so it can
            // report progress.
            ProcessAction action = (ProcessAction)e.Argument;
            // Outside KML mode only Copy does anything, and Delete ends at once.
            if (!controller.IsKmlCollection)
            {
                // the files of the setup's other import modes on the stick
                if (action == ProcessAction.Copy)
                    controller.ProcessImportFiles(worker, importSelection);
                return;
            }
            // Deletes, copies from USB and the KML export take the KML route. Other exports from
            // the PC use the switch, for example source PC with RavenGFF calls
            // ProcessRavenGFFFiles.
            if (action == ProcessAction.Delete || controller.CurrentSource == Source.USB || controller.MySettings.Export == ExportMode.SBGuidanceKml)
            {
                controller.ProcessKMLFiles(worker, action);
                return;
            }

            switch (controller.MySettings.Export)
            {
                case ExportMode.TrimbleFmX:
                    controller.ProcessFmXFiles(worker);
                    break;
                case ExportMode.RavenGFF:
                    controller.ProcessRavenGFFFiles(worker);
                    break;
                case ExportMode.RavenEnvisio:
                    controller.ProcessRavenEnvisioFiles(worker);
                    break;
                // ObroRixKml has the same value as SBGuidanceKml and goes through the KML route
                // above, so the three shapefile modes end up here.
                default:
                    controller.ProcessShapeFiles(worker);
                    break;
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; the percentage must stay within the bar's default 0..100
            // range.
            progressBar.Value = e.ProgressPercentage;
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in DoWork arrives here in e.Error; the bar is reset and the list
            // rebuilt either way.
            if (e.Error != null)
                controller.ErrorHandler(e.Error);
            progressBar.Value = 0;
            FillFieldList();
        }

        private void btnRename_Click(object sender, EventArgs e)
        {
            // Blank names are ignored, and the stored name is trimmed.
            if (renameGuid == Guid.Empty || txtName.Text.Trim().Length == 0)
                return;
            controller.UpdateName(renameGuid, txtName.Text.Trim());
            // Cleared so a second click does not rename the same item again.
            renameGuid = Guid.Empty;
            FillFieldList();
        }

        private void btnSetup_Click(object sender, EventArgs e)
        {
            using (frmSetup setup = new(controller))
                setup.ShowDialog();
            // Settings are saved however the dialog was closed, and the list is rebuilt because
            // the import or export mode may have changed what it shows.
            controller.MySettings.Save();
            FillFieldList();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            controller.LeaveFullScreen(this);
            controller.Terminate();
        }

        private void lstFields_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index is negative when there is no item to draw.
            if (e.Index < 0)
                return;

            e.DrawBackground();
            string name, date, area = "";
            int indent = 0;
            if (lstFields.Items[e.Index] is KMLField field)
            {
                name = field.Name;
                date = field.CreationDate.ToString("g");
                // Only fields show an area, in hectares with two decimals: 3.456 gives "3.46 ha"
                // in the current culture.
                area = string.Format("{0:F2} ha", field.Area);
            }
            else if (lstFields.Items[e.Index] is KMLOperation operation)
            {
                name = operation.Name;
                date = operation.CreationDate.ToString("g");
                indent = 24;
            }
            else
            {
                ImportFileText(lstFields.Items[e.Index], out name, out DateTime created);
                // DateTime.MinValue marks a file type without a date and gives an empty column.
                date = created == DateTime.MinValue ? "" : created.ToString("g");
            }

            using Brush brush = new SolidBrush(e.ForeColor);
            // Each column starts at its header label's offset from the list's left edge, so text
            // lines up under the headers. With lblName at 12 and lstFields at 8, names start 4
            // pixels in, or 28 for operations.
            e.Graphics.DrawString(name, e.Font, brush, e.Bounds.X + lblName.Left - lstFields.Left + indent, e.Bounds.Y);
            e.Graphics.DrawString(date, e.Font, brush, e.Bounds.X + lblDate.Left - lstFields.Left, e.Bounds.Y);
            e.Graphics.DrawString(area, e.Font, brush, e.Bounds.X + lblArea.Left - lstFields.Left, e.Bounds.Y);
        }

        /// <summary>
        /// Name and date (where the class has one) of a file of the setup's import mode
        /// </summary>
        private static void ImportFileText(object file, out string name, out DateTime created)
        {
            created = DateTime.MinValue;
            switch (file)
            {
                case BoundaryFile boundary:
                    name = boundary.Name;
                    break;
                case SwathFile swath:
                    name = swath.Name;
                    break;
                case PolylineFile polyline:
                    name = polyline.Name;
                    break;
                case RavenIniFile ravenIni:
                    name = ravenIni.JobName;
                    created = ravenIni.Created;
                    break;
                case RavenABFile ravenAB:
                    name = ravenAB.JobName;
                    break;
                case FendtFile fendt:
                    name = fendt.JobName;
                    break;
                case JohnDeereGS2GS3File johnDeere:
                    name = johnDeere.JobName;
                    created = johnDeere.Created;
                    break;
                // Any type not matched above must be a MiniGISFile, or the cast throws.
                default:
                    MiniGISFile miniGis = (MiniGISFile)file;
                    name = miniGis.FieldName;
                    created = miniGis.Created;
                    break;
            }
        }

        private CustomLabel AddHeader(string resourceName, int x, int width)
        {
            CustomLabel label = new()
            {
                ResourceName = resourceName,
                BackColor = Color.Transparent,
                Font = new Font("Trebuchet MS", 12F, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(x, 10),
                Size = new Size(width, 30),
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel1.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// The key serves as both the button's Name and the resource that supplies its text.
        /// </summary>
        private Button AddButton(string resourceName, int x, int y, int width, EventHandler click)
        {
            Button button = new()
            {
                Name = resourceName,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                BackColor = SystemColors.Control,
                Font = new Font("Trebuchet MS", 11F),
                Location = new Point(x, y),
                Size = new Size(width, 50),
                Text = Controller.GetResourceString(resourceName)
            };
            button.Click += click;
            panel1.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The header x positions set here are the column offsets DrawItem uses. OwnerDrawFixed
        /// leaves all row painting to lstFields_DrawItem.
        /// </summary>
        private void InitializeComponent()
        {
            panel1 = frmSetup.GradientPanel(new Size(784, 584), Controller.UseSelvodexLayout);
            lblName = AddHeader("lblName", 12, 380);
            lblDate = AddHeader("lblDate", 400, 200);
            lblArea = AddHeader("lblArea", 610, 150);
            lstFields = new CustomListbox
            {
                Name = "lstFields",
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                DrawMode = DrawMode.OwnerDrawFixed,
                Font = new Font("Trebuchet MS", 12F),
                IntegralHeight = false,
                ItemHeight = 26,
                Location = new Point(8, 44),
                SelectionMode = SelectionMode.MultiSimple,
                Size = new Size(768, 400)
            };
            lstFields.DrawItem += new DrawItemEventHandler(lstFields_DrawItem);
            lstFields.SelectedIndexChanged += new EventHandler(lstFields_SelectedIndexChanged);
            panel1.Controls.Add(lstFields);
            txtName = new TextBox
            {
                Name = "txtName",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Font = new Font("Trebuchet MS", 14F),
                Location = new Point(8, 458),
                Size = new Size(300, 30)
            };
            panel1.Controls.Add(txtName);
            AddButton("btnRename", 316, 452, 124, btnRename_Click);
            lblDropbox = AddHeader(null, 460, 316);
            lblDropbox.Name = "lblDropbox";
            lblDropbox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            lblDropbox.Location = new Point(460, 462);
            ShowDropboxStatus(DropboxStatus.NotRunning);
            progressBar = new ProgressBar
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(8, 508),
                Size = new Size(768, 14)
            };
            panel1.Controls.Add(progressBar);
            btnSourcePC = AddButton("btnSourcePC", 8, 528, 124, btnSource_Click);
            btnSourceUSB = AddButton("btnSourceUSB", 136, 528, 124, btnSource_Click);
            AddButton("btnCopy", 264, 528, 124, btnCopy_Click);
            AddButton("btnDelete", 392, 528, 124, btnDelete_Click);
            AddButton("btnSetup", 520, 528, 124, btnSetup_Click);
            AddButton("btnExit", 652, 528, 124, btnExit_Click).Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            BackColor = Color.White;
            ClientSize = new Size(800, 600);
            Controls.Add(panel1);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SBGuidance Perceel Manager " + Controller.Version;
            Load += new EventHandler(frmMain_Load);
        }
    }
}
