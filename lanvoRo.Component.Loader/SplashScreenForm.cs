using System.Drawing;
using System.Windows.Forms;

namespace lanvoRo.Component.Loader
{
    /// <summary>
    /// The window shown while the Loader loads the program: it shows the splash screen image
    /// and the program's icon, and paints itself at once, before any message loop runs.
    /// </summary>
    public class SplashScreenForm : Form
    {
        #region Constructors
        public SplashScreenForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(400, 300);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Shows the image, sized to it, and paints it now.
        /// </summary>
        public void SetImage(Image image)
        {
            this.BackgroundImage = image;
            this.ClientSize = image.Size;
            this.CenterToScreen();
            this.Refresh();
        }

        public void SetIcon(Icon icon)
        {
            this.Icon = icon;
        }

        public void HideSplashScreen()
        {
            this.Hide();
        }
        #endregion
        #region Overrides
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (this.Visible)
                this.Refresh();
        }
        #endregion
    }
}
