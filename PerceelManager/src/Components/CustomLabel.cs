/*
 * Label whose displayed text comes from resource strings looked up through Controller, keyed by
 * ResourceName or, when that is empty, by the control's Name.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace PerceelManager2009.Components
{
    /// <summary>
    /// Custom Labels supporting the resource manager
    /// </summary>
    public class CustomLabel : Label
    {
        /// <summary>
        /// The name of the property to use for localization.  
        /// Defaults to the label name.
        /// </summary>
        private string resourceName;

        private IContainer components = null;

        public CustomLabel()
            : base()
        {
            InitializeComponent();
        }

        [Category("Resource Properties")]
        [Description("Resource property name (optional)")]
        public string ResourceName
        {
            get { return resourceName; }
            set { resourceName = value; }
        }

        public override string Text
        {
            get
            {
                string resString;
                if (!string.IsNullOrEmpty(resourceName))
                    resString = Controller.GetResourceString(resourceName);
                else
                    resString = Controller.GetResourceString(this.Name);

                // A failed lookup, or one that returns the key name itself, falls back to the
                // stored text. Because the setter only writes base.Text, the getter may return a
                // different string from the one assigned.
                if (string.IsNullOrEmpty(resString) || resString == this.Name)
                    resString = base.Text;
                return resString;
            }
            set { base.Text = value; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose later releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
