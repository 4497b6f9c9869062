using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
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
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            FillFieldList();
        }

        /// <summary>
        /// Lists the KML fields of the controller's current source, each with its operations under it
        /// </summary>
        private void FillFieldList()
        {
            controller.KmlFields = new List<KMLField>();
            controller.GetKMLFiles();

            lstFields.BeginUpdate();
            lstFields.Items.Clear();
            foreach (KMLField field in controller.KmlFields)
            {
                lstFields.Items.Add(field);
                if (field.Operations != null)
                    foreach (KMLOperation operation in field.Operations)
                        lstFields.Items.Add(operation);
            }
            lstFields.EndUpdate();
        }

        private void lstFields_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
                return;

            e.DrawBackground();
            string name, date, area = "";
            int indent = 0;
            if (lstFields.Items[e.Index] is KMLField field)
            {
                name = field.Name;
                date = field.CreationDate.ToString("g");
                area = string.Format("{0:F2} ha", field.Area);
            }
            else
            {
                KMLOperation operation = (KMLOperation)lstFields.Items[e.Index];
                name = operation.Name;
                date = operation.CreationDate.ToString("g");
                indent = 24;
            }

            using Brush brush = new SolidBrush(e.ForeColor);
            e.Graphics.DrawString(name, e.Font, brush, e.Bounds.X + lblName.Left - lstFields.Left + indent, e.Bounds.Y);
            e.Graphics.DrawString(date, e.Font, brush, e.Bounds.X + lblDate.Left - lstFields.Left, e.Bounds.Y);
            e.Graphics.DrawString(area, e.Font, brush, e.Bounds.X + lblArea.Left - lstFields.Left, e.Bounds.Y);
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
                Size = new Size(768, 532)
            };
            lstFields.DrawItem += new DrawItemEventHandler(lstFields_DrawItem);
            panel1.Controls.Add(lstFields);

            BackColor = Color.White;
            ClientSize = new Size(800, 600);
            Controls.Add(panel1);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SBGuidance Perceel Manager " + Controller.Version;
            Load += new EventHandler(frmMain_Load);
        }
    }
}
