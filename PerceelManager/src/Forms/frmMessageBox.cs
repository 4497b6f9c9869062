/*
 * Shows a borderless, topmost dialog on a gradient panel with a message and either OK plus an
 * optional Cancel, or three text buttons whose results are OK, Cancel and Abort. The constructor
 * builds every control through InitializeComponent and then fills in the message, the Cancel text
 * and the optional check box. Callers set TextButtons and the three captions afterwards to switch
 * button sets. Each button carries its own DialogResult, so clicking one closes the dialog with
 * that result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PerceelManager2009.Forms
{
    /// <summary>
    /// Message box in the layout of frmSetup: OK (and Cancel), or three text buttons answering OK, Cancel and Abort
    /// </summary>
    public class frmMessageBox : Form
    {
        private Panel panel1;
        private Label lblMessage;
        private CheckBox chkApplyToAll;
        private Button btnOK;
        private Button btnCancel;
        private Button btnText1;
        private Button btnText2;
        private Button btnText3;

        /// <summary>
        /// Backing value for TextButtons; it only drives which buttons are visible, not which
        /// results they return.
        /// </summary>
        private bool textButtons;

        public frmMessageBox(string message, bool showCancel, bool selvodexLayout, string applyToAllText = null)
        {
            // Must run first, because every statement below writes to controls that
            // InitializeComponent creates.
            InitializeComponent(selvodexLayout);

            lblMessage.Text = message;
            btnCancel.Visible = showCancel;
            btnCancel.Text = Controller.GetResourceString("msgCancel");
            chkApplyToAll.Text = applyToAllText;
            // A null caption keeps the box hidden, while any non-null text, even an empty one,
            // shows it.
            chkApplyToAll.Visible = applyToAllText != null;
        }

        public bool ApplyToAll
        {
            get { return chkApplyToAll.Checked; }
        }

        public bool TextButtons
        {
            get { return textButtons; }
            set
            {
                textButtons = value;
                btnText1.Visible = btnText2.Visible = btnText3.Visible = value;
                btnOK.Visible = !value;
                // Cancel spans x 404–494, which overlaps btnText2 (366–456) and btnText3
                // (460–550), so it is hidden whenever the text buttons show.
                if (value)
                    btnCancel.Visible = false;
            }
        }

        public string TextButton1Text
        {
            get { return btnText1.Text; }
            set { btnText1.Text = value; }
        }

        public string TextButton2Text
        {
            get { return btnText2.Text; }
            set { btnText2.Text = value; }
        }

        public string TextButton3Text
        {
            get { return btnText3.Text; }
            set { btnText3.Text = value; }
        }

        /// <summary>
        /// Buttons sit at y 162 with height 50, ending at 212 inside the 224-high panel, and are
        /// anchored bottom-right so they keep that place if the panel grows; the button is returned
        /// so the caller keeps a reference.
        /// </summary>
        private Button AddButton(int x, int width, DialogResult result, bool visible)
        {
            Button button = new()
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                BackColor = SystemColors.Control,
                Font = new Font("Trebuchet MS", 10F),
                Location = new Point(x, 162),
                Size = new Size(width, 50),
                DialogResult = result,
                Visible = visible
            };
            panel1.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The 562×224 panel sits in a 578×240 client area, leaving an 8-pixel white border. btnOK
        /// ends at x 550, level with the label's right edge (11 + 539).
        /// </summary>
        private void InitializeComponent(bool selvodexLayout)
        {
            panel1 = frmSetup.GradientPanel(new Size(562, 224), selvodexLayout);
            lblMessage = new Label
            {
                Name = "lblMessage",
                BackColor = Color.Transparent,
                Font = new Font("Trebuchet MS", 12F),
                ForeColor = Color.White,
                Location = new Point(11, 9),
                Size = new Size(539, 140),
                TextAlign = ContentAlignment.MiddleLeft
            };
            chkApplyToAll = new CheckBox
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                BackColor = Color.Transparent,
                Font = new Font("Trebuchet MS", 12F),
                ForeColor = Color.White,
                Location = new Point(11, 172),
                Size = new Size(250, 30)
            };
            panel1.Controls.Add(lblMessage);
            panel1.Controls.Add(chkApplyToAll);
            btnOK = AddButton(500, 50, DialogResult.OK, true);
            btnOK.Image = global::PerceelManager2009.Properties.Resources.confirm;
            btnOK.Text = "OK";
            btnCancel = AddButton(404, 90, DialogResult.Cancel, true);
            btnText1 = AddButton(272, 90, DialogResult.OK, false);
            btnText2 = AddButton(366, 90, DialogResult.Cancel, false);
            btnText3 = AddButton(460, 90, DialogResult.Abort, false);

            AcceptButton = btnOK;
            BackColor = Color.White;
            ClientSize = new Size(578, 240);
            ControlBox = false;
            Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
