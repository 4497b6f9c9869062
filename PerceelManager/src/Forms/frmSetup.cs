/*
 * Shows a borderless settings dialog where the user picks a sort, export and import mode. Each
 * choice is written straight into controller.MySettings as soon as its combo box changes, and the
 * OK button only closes the form. The constructor builds the controls, sets fonts, fills the three
 * lists, selects the entries that match the current settings and localizes the labels. Only then
 * does it set initialized, which lets the change handlers start writing. The static GradientPanel
 * and PaintGradient helpers draw the vertical gradient background and are accessible across the
 * assembly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PerceelManager2009.Classes;
using PerceelManager2009.Properties;

namespace PerceelManager2009.Forms
{
    public class frmSetup : Form
    {
        private Label lblSortMessage;
        private Panel panel1;
        private Button btnOK;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Stays false until the constructor ends. Assigning DataSource in FillCombos selects item
        /// 0 and raises SelectedIndexChanged; without this guard the handlers would overwrite the
        /// stored modes with the first entry before LoadSettings reads them back.
        /// </summary>
        private readonly bool initialized;
        private readonly Controller controller;
        private Label lblExport;
        private ImageList imgLanguages;
        private Label lblImport;
        private ComboBox cmbSortMethod;
        private ComboBox cmbExportMethod;
        private ComboBox cmbImportMethod;

        /// <summary>
        /// Order matters here. The controls must exist before anything touches them, the controller
        /// is needed by LoadSettings, and the lists must be filled before LoadSettings sets
        /// SelectedIndex, since an index past the item count throws ArgumentOutOfRangeException.
        /// </summary>
        public frmSetup(Controller controller)
        {
            InitializeComponent();
            this.controller = controller;

            SetFonts();
            FillCombos();
            LoadSettings();
            SetLabelCulture();

            // Set last, so that every selection change made during construction is ignored by the
            // handlers.
            initialized = true;
        }

        private void panel1_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            // Reads the static Controller.UseSelvodexLayout on every repaint, so this panel
            // follows that flag whenever it is redrawn.
            PaintGradient(panel1, e, Controller.UseSelvodexLayout);
        }

        /// <summary>
        /// A panel with the gradient, inside the 8 pixel border of a window
        /// </summary>
        internal static Panel GradientPanel(Size size, bool selvodexLayout)
        {
            // Anchored on all sides so it grows with its window, and offset by 8,8 so the window's
            // BackColor shows as a border. The caller must still add it to a Controls collection
            // and give it a size 16 pixels smaller than the client area.
            Panel panel = new()
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(8, 8),
                Size = size
            };
            // The lambda captures selvodexLayout when the panel is built, so this panel keeps that
            // layout even if the global flag later changes.
            panel.Paint += (sender, e) => PaintGradient(panel, e, selvodexLayout);
            return panel;
        }

        /// <summary>
        /// The blue (red for Selvodex) gradient of the panels of every window
        /// </summary>
        internal static void PaintGradient(Control panel, PaintEventArgs e, bool selvodexLayout)
        {
            // Blue is the default; the Selvodex layout swaps both ends to red tones.
            Color dark = Color.MidnightBlue;
            Color light = Color.DodgerBlue;

            if (selvodexLayout)
            {
                dark = Color.Maroon;
                light = Color.Red;
            }

            using System.Drawing.Drawing2D.LinearGradientBrush b =
                new System.Drawing.Drawing2D.LinearGradientBrush(
                new System.Drawing.RectangleF(0,0, panel.Width, panel.Height),
                light,
                dark,
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);

            // The brush rectangle and the filled rectangle are the same, so the gradient spans the
            // panel's full height, light at the top and dark at the bottom. The using declaration
            // disposes the brush when the method returns.
            e.Graphics.FillRectangle(b, new System.Drawing.RectangleF(0, 0, panel.Width, panel.Height));
        }    

        private void frmSetup_Load(object sender, EventArgs e)
        {
            // Replaces the DarkOrange set by the designer, so the border around panel1 is white.
            // With a 578x303 client area and a 562x287 panel at 8,8, that border is 8 pixels on
            // every side.
            BackColor = Color.White;
        }

        private void cmbSortMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!initialized) return;

            // The cast relies on SortMode values matching the list order from FillCombos (0 name,
            // 1 file, 2 date), which LoadSettings maps back as Path to 1 and Date to 2.
            controller.MySettings.Sort = (SortMode)cmbSortMethod.SelectedIndex;
        }

        private void cmbExportMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!initialized) return;

            // Each index mirrors the export list in FillCombos, and LoadSettings holds the reverse
            // mapping, so adding an entry means editing all three places. Index 0 and -1 (no
            // selection) both fall to ObroRixKml.
            switch (cmbExportMethod.SelectedIndex)
            {
                case 1 :
                    controller.MySettings.Export = ExportMode.ShapefilePolylines;
                    break;

                case 2 :
                    controller.MySettings.Export = ExportMode.ShapefilePoints;
                    break;

                case 3:
                    controller.MySettings.Export = ExportMode.ShapefilePolygon;    
                    break;
                
                case 4 :
                    controller.MySettings.Export = ExportMode.TrimbleFmX;    
                    break;

                case 5:
                    controller.MySettings.Export = ExportMode.RavenGFF;
                    break;

                case 6:
                    controller.MySettings.Export = ExportMode.RavenEnvisio;
                    break;

                default:
                    controller.MySettings.Export = ExportMode.ObroRixKml;
                    break;
            }
        }

        private void cmbImportMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!initialized) return;

            // Indexes 0 to 13 follow the fourteen import entries in FillCombos. Any index not
            // listed, including 0 and -1, becomes ObroRixKml.
            switch (cmbImportMethod.SelectedIndex)
            {
                case 1:
                    controller.MySettings.Import = ImportMode.ShapefileBoundary;
                    break;

                case 2:
                    controller.MySettings.Import = ImportMode.TrimbleBoundary;
                    break;

                case 3:
                    controller.MySettings.Import = ImportMode.TrimbleSwaths;
                    break;

                case 4:
                    controller.MySettings.Import = ImportMode.AmazoneBoundary;
                    break;

                case 5:
                    controller.MySettings.Import = ImportMode.JohnDeereGS2GS3;
                    break;

                case 6:
                    controller.MySettings.Import = ImportMode.IsoXmlBoundary;
                    break;

                case 7:
                    controller.MySettings.Import = ImportMode.GuidanceLines;
                    break;

                case 8:
                    controller.MySettings.Import = ImportMode.RavenIniFile;
                    break;

                case 9:
                    controller.MySettings.Import = ImportMode.RavenABFile;
                    break;

                case 10:
                    controller.MySettings.Import = ImportMode.FendtVarioGuide;
                    break;

                case 11:
                    controller.MySettings.Import = ImportMode.BundesKataster;
                    break;

                case 12:
                    controller.MySettings.Import = ImportMode.MiniGIS;
                    break;

                case 13:
                    controller.MySettings.Import = ImportMode.KWS;
                    break;

                default:
                    controller.MySettings.Import = ImportMode.ObroRixKml;
                    break;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Nothing needs saving here, because each handler has already written its choice into
            // controller.MySettings.
            Close();
        }

        private void SetFonts()
        {
            // Replaces the Trebuchet fonts from the designer: the combos share one bold 12 pt sans
            // serif instance and the labels share a regular one.
            System.Drawing.Font font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 12F, System.Drawing.FontStyle.Bold);

            cmbSortMethod.Font = font;
            cmbImportMethod.Font = font;
            cmbExportMethod.Font = font;

            font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 12F, System.Drawing.FontStyle.Regular);

            lblSortMessage.Font = font;
            lblImport.Font = font;
            lblExport.Font = font;
        }

        private void FillCombos()
        {
            // Only the sort names come from resource strings; the export and import names are
            // fixed text. In all three lists the order is the index contract used by the change
            // handlers and LoadSettings.
            cmbSortMethod.DataSource = new[] 
            {
                Controller.GetResourceString("lblSortName"), 
                Controller.GetResourceString("lblSortFile"), 
                Controller.GetResourceString("lblSortDate")
            };

            cmbExportMethod.DataSource = new[] 
            {
                "ObroRix KML",
                "Shapefile (lines)",
                "Shapefile (points)",
                "Shapefile (boundary)",
                "Trimble FmX",
                "Raven GFF",
                "Raven ePro"
            };

            cmbImportMethod.DataSource = new[] 
            {
                "ObroRix KML",
                "Shape (boundary)",
                "Trimble (boundary)",
                "Trimble (swaths)",
                "Amazone (boundary)",
                "John Deere (GS2/GS3)",
                "ISO-XML (boundary)",
                "Guidance lines",
                "Raven ePro (*.ini)",
                "Raven Viper 4 (*.ab)",
                "Fendt VarioGuide (*.zip)",
                "Deutschen Kataster (*.xml)",
                "MiniGIS",
                "KWS"
            };
        }

        private void LoadSettings()
        {
            // Reverses the handler mappings to preselect the current modes, and runs while
            // initialized is still false so these selections are not written back. Any mode
            // without a case selects index 0.
            switch (controller.MySettings.Sort)
            {
                case SortMode.Date:
                    cmbSortMethod.SelectedIndex = 2;
                    break;

                case SortMode.Path:
                    cmbSortMethod.SelectedIndex = 1;
                    break;

                default:
                    cmbSortMethod.SelectedIndex = 0;
                    break;
            }

            switch (controller.MySettings.Export)
            {
                case ExportMode.ShapefilePolylines :
                    cmbExportMethod.SelectedIndex = 1;
                    break;

                case ExportMode.ShapefilePoints:
                    cmbExportMethod.SelectedIndex = 2;
                    break;

                case ExportMode.ShapefilePolygon:
                    cmbExportMethod.SelectedIndex = 3;    
                    break;
                
                case ExportMode.TrimbleFmX :
                    cmbExportMethod.SelectedIndex = 4;
                    break;

                case ExportMode.RavenGFF:
                    cmbExportMethod.SelectedIndex = 5;
                    break;

                case ExportMode.RavenEnvisio:
                    cmbExportMethod.SelectedIndex = 6;
                    break;

                default:
                    cmbExportMethod.SelectedIndex = 0;
                    break;
            }

            switch (controller.MySettings.Import)
            {
                case ImportMode.ShapefileBoundary:
                    cmbImportMethod.SelectedIndex = 1;
                    break;

                case ImportMode.TrimbleBoundary:
                    cmbImportMethod.SelectedIndex = 2;
                    break;

                case ImportMode.TrimbleSwaths :
                    cmbImportMethod.SelectedIndex = 3;
                    break;

                case ImportMode.AmazoneBoundary :
                    cmbImportMethod.SelectedIndex = 4;
                    break;

                case ImportMode.JohnDeereGS2GS3 :
                    cmbImportMethod.SelectedIndex = 5;
                    break;

                case ImportMode.IsoXmlBoundary:
                    cmbImportMethod.SelectedIndex = 6;
                    break;

                case ImportMode.GuidanceLines:
                    cmbImportMethod.SelectedIndex = 7;
                    break;

                case ImportMode.RavenIniFile:
                    cmbImportMethod.SelectedIndex = 8;
                    break;

                case ImportMode.RavenABFile:
                    cmbImportMethod.SelectedIndex = 9;
                    break;

                case ImportMode.FendtVarioGuide:
                    cmbImportMethod.SelectedIndex = 10;
                    break;

                case ImportMode.BundesKataster:
                    cmbImportMethod.SelectedIndex = 11;
                    break;

                case ImportMode.MiniGIS:
                    cmbImportMethod.SelectedIndex = 12;
                    break;

                case ImportMode.KWS:
                    cmbImportMethod.SelectedIndex = 13;
                    break;

                default:
                    cmbImportMethod.SelectedIndex = 0;
                    break;
            }
        }
        
        private void SetLabelCulture()
        {
            // Overwrites the Dutch text from the designer with the current culture's resource
            // strings.
            lblSortMessage.Text = Controller.GetResourceString("lblSortMessage");
            lblExport.Text = Controller.GetResourceString("lblExport");
            lblImport.Text = Controller.GetResourceString("lblImport");
        }

        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// components owns imgLanguages, which the designer created with this container, so
				// disposing it frees that image list as well.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetup));
            this.panel1 = new System.Windows.Forms.Panel();
            this.cmbExportMethod = new System.Windows.Forms.ComboBox();
            this.cmbImportMethod = new System.Windows.Forms.ComboBox();
            this.cmbSortMethod = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.lblSortMessage = new System.Windows.Forms.Label();
            this.lblImport = new System.Windows.Forms.Label();
            this.lblExport = new System.Windows.Forms.Label();
            this.imgLanguages = new System.Windows.Forms.ImageList(this.components);
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.panel1.Controls.Add(this.cmbExportMethod);
            this.panel1.Controls.Add(this.cmbImportMethod);
            this.panel1.Controls.Add(this.cmbSortMethod);
            this.panel1.Controls.Add(this.btnOK);
            this.panel1.Controls.Add(this.lblSortMessage);
            this.panel1.Controls.Add(this.lblImport);
            this.panel1.Controls.Add(this.lblExport);
            this.panel1.Location = new System.Drawing.Point(8, 8);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(562, 287);
            this.panel1.TabIndex = 4;
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            // 
            // cmbExportMethod
            // 
            this.cmbExportMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbExportMethod.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmbExportMethod.FormattingEnabled = true;
            this.cmbExportMethod.Location = new System.Drawing.Point(216, 89);
            this.cmbExportMethod.Name = "cmbExportMethod";
            this.cmbExportMethod.Size = new System.Drawing.Size(253, 32);
            this.cmbExportMethod.TabIndex = 82;
            this.cmbExportMethod.SelectedIndexChanged += new System.EventHandler(this.cmbExportMethod_SelectedIndexChanged);
            // 
            // cmbImportMethod
            // 
            this.cmbImportMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbImportMethod.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmbImportMethod.FormattingEnabled = true;
            this.cmbImportMethod.Location = new System.Drawing.Point(216, 159);
            this.cmbImportMethod.Name = "cmbImportMethod";
            this.cmbImportMethod.Size = new System.Drawing.Size(253, 32);
            this.cmbImportMethod.TabIndex = 82;
            this.cmbImportMethod.SelectedIndexChanged += new System.EventHandler(this.cmbImportMethod_SelectedIndexChanged);
            // 
            // cmbSortMethod
            // 
            this.cmbSortMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSortMethod.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmbSortMethod.FormattingEnabled = true;
            this.cmbSortMethod.Location = new System.Drawing.Point(216, 24);
            this.cmbSortMethod.Name = "cmbSortMethod";
            this.cmbSortMethod.Size = new System.Drawing.Size(253, 32);
            this.cmbSortMethod.TabIndex = 82;
            this.cmbSortMethod.SelectedIndexChanged += new System.EventHandler(this.cmbSortMethod_SelectedIndexChanged);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.BackColor = System.Drawing.SystemColors.Control;
            this.btnOK.Image = global::PerceelManager2009.Properties.Resources.confirm;
            this.btnOK.Location = new System.Drawing.Point(500, 226);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(50, 50);
            this.btnOK.TabIndex = 8;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // lblSortMessage
            // 
            this.lblSortMessage.BackColor = System.Drawing.Color.Transparent;
            this.lblSortMessage.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSortMessage.ForeColor = System.Drawing.Color.White;
            this.lblSortMessage.Location = new System.Drawing.Point(11, 9);
            this.lblSortMessage.Name = "lblSortMessage";
            this.lblSortMessage.Size = new System.Drawing.Size(199, 62);
            this.lblSortMessage.TabIndex = 3;
            this.lblSortMessage.Text = "Kies een sorteermethode:";
            this.lblSortMessage.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblImport
            // 
            this.lblImport.BackColor = System.Drawing.Color.Transparent;
            this.lblImport.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblImport.ForeColor = System.Drawing.Color.White;
            this.lblImport.Location = new System.Drawing.Point(11, 144);
            this.lblImport.Name = "lblImport";
            this.lblImport.Size = new System.Drawing.Size(199, 62);
            this.lblImport.TabIndex = 3;
            this.lblImport.Text = "Kies een importmethode:";
            this.lblImport.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblExport
            // 
            this.lblExport.BackColor = System.Drawing.Color.Transparent;
            this.lblExport.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblExport.ForeColor = System.Drawing.Color.White;
            this.lblExport.Location = new System.Drawing.Point(11, 74);
            this.lblExport.Name = "lblExport";
            this.lblExport.Size = new System.Drawing.Size(199, 62);
            this.lblExport.TabIndex = 3;
            this.lblExport.Text = "Kies een exportmethode:";
            this.lblExport.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // imgLanguages
            // 
            this.imgLanguages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgLanguages.ImageStream")));
            this.imgLanguages.TransparentColor = System.Drawing.Color.Transparent;
            this.imgLanguages.Images.SetKeyName(0, "flagEN.png");
            this.imgLanguages.Images.SetKeyName(1, "flagNL.png");
            this.imgLanguages.Images.SetKeyName(2, "flagDE.png");
            this.imgLanguages.Images.SetKeyName(3, "flagFR.png");
            this.imgLanguages.Images.SetKeyName(4, "flagDK.png");
            this.imgLanguages.Images.SetKeyName(5, "flagRU.png");
            // 
            // frmSetup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DarkOrange;
            this.ClientSize = new System.Drawing.Size(578, 303);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frmSetup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Boodschap";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmSetup_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
    }
}
