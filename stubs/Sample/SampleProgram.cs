// Stand-in: a sample program for the Loader to run, with a plain main form.
using System.Drawing;
using System.Windows.Forms;

namespace lanvoRo.Component.Sample
{
    /// <summary>
    /// Sets a plain main form showing the package's icon and location.
    /// </summary>
    public class SampleProgram : Program
    {
        public SampleProgram(Package package)
            : base(package)
        {
            Form form = new Form();
            form.Text = "Sample";
            form.ClientSize = new Size(400, 120);
            form.Icon = package.GetIcon(package.GetInfo("/package/program/icon"));

            Label label = new Label();
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Text = "Sample program, loaded from " + package.Location + ".";
            form.Controls.Add(label);

            this.MainForm = form;
        }
    }
}
