/*
 * ListBox that can hide its vertical scrollbar by clearing the WS_VSCROLL bit from the window
 * style when the handle is created. The bar is hidden by default because mShowScroll starts false.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace PerceelManager2009.Components
{
    /// <summary>
    /// Custom ListBox with an optional vertical scrollbar
    /// </summary>
    public class CustomListbox : ListBox
    {
        private bool mShowScroll;

        private IContainer components = null;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (!mShowScroll) cp.Style &= ~0x00200000; // WS_VSCROLL 
                return cp;
            }
        }

        public bool ShowScrollbar
        {
            get { return mShowScroll; }
            set
            {
                if (value == mShowScroll) return;
                mShowScroll = value;
                // The window style is only read at handle creation, so the handle is rebuilt to
                // apply the change.
                if (this.Handle != IntPtr.Zero) this.RecreateHandle();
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
            components = new Container();
        }
    }
}
