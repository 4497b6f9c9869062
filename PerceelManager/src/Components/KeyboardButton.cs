/*
 * Flat on-screen keyboard key that shows its state by swapping between two background images
 * instead of changing colour. The constructors pick the image pair and an optional icon from
 * Controller resources, and InitializeLayout applies them. Mouse-down always shows the pressed
 * image. Mouse-up restores the normal image unless the key is latched through KeepPressed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PerceelManager2009.Components
{
    /// <summary>
    /// General button control for use on the keyboard usercontrol
    /// </summary>
    public class KeyboardButton : Button
    {
        /// <summary>
        /// Latched state; it only changes on mouse-down while KeepPressed is true.
        /// </summary>
        private bool pressed;
        private bool keepPressed;
        Image buttonImage;
        readonly Image backgroundImageMouseUp;
        readonly Image backgroundImageMouseDown;
        private IContainer components = null;
        /// <summary>
        /// Static, so every key shares one Font instance instead of creating one per button.
        /// </summary>
        private static readonly Font keyFont = new Font(FontFamily.GenericSansSerif, 14.25F, FontStyle.Regular); // one font for all buttons

        public KeyboardButton()
        {
            InitializeComponent();
            
            // Default background images
            backgroundImageMouseUp = Controller.GetResourceBitmap("bKey.png");
            backgroundImageMouseDown = Controller.GetResourceBitmap("bKey_over.png");
            InitializeLayout("", 50, 50);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="text">the text to display on the button</param>
        /// <param name="width">the button width</param>
        /// <param name="height">the button height</param>
        public KeyboardButton(string text, int width, int height, string image)
        {
            InitializeComponent();

            // A width of exactly 150 selects the wider space-bar images; every other width uses
            // the standard key images.
            if (width == 150)
            {
                backgroundImageMouseUp = Controller.GetResourceBitmap("bKeySpace.png");
                backgroundImageMouseDown = Controller.GetResourceBitmap("bKeySpace_over.png");
            }
            else
            {
                backgroundImageMouseUp = Controller.GetResourceBitmap("bKey.png");
                backgroundImageMouseDown = Controller.GetResourceBitmap("bKey_over.png");
            }
            if (!string.IsNullOrEmpty(image))
            {
                buttonImage = Controller.GetResourceBitmap(image);
            }
            InitializeLayout(text, width, height);
        }

        private void InitializeLayout(string text, int width, int height)
        {
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            // The hover and down colours match the black background, so the flat button shows no
            // colour change and its state appears only through the background image swap.
            this.FlatAppearance.MouseOverBackColor = this.FlatAppearance.MouseDownBackColor = this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.Margin = new Padding(0);

            Font = keyFont;
            Text = text;
            Width = width;
            Height = height;
            this.BackgroundImage = backgroundImageMouseUp;
            this.Image = buttonImage;
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // With KeepPressed set, each press toggles the latch: the first press latches the key,
            // and the second unlatches it so the following mouse-up restores the normal image.
            if (KeepPressed) pressed = !pressed;
            this.BackgroundImage = backgroundImageMouseDown;
            this.Image = buttonImage;
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            if (!pressed)
            {
                this.BackgroundImage = backgroundImageMouseUp;
                this.Image = buttonImage;
            }
            base.OnMouseUp(mevent);
        }

        public bool KeepPressed
        {
            get { return keepPressed; }
            set { keepPressed = value; }
        }

        /// <summary>
        /// Write-only; the new image is shown at once and is reapplied on every later mouse-down
        /// and mouse-up.
        /// </summary>
        public Image ButtonImage
        {
            set
            {
                buttonImage = value;
                this.Image = buttonImage;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }
    }
}
