using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace OutlookAgent
{
    /// <summary>
    /// The About dialog: title, version and copyright of this program.
    /// </summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The assembly must carry a title attribute, and this one title feeds both the caption
            // and the label's first line.
            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
            Text = "About " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 140);

            var label = new Label
            {
                Location = new Point(12, 12),
                Size = new Size(336, 80),
                Text = $"{title}\r\nVersion {assembly.GetName().Version}\r\n{assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright}"
            };
            // The OK result closes the modal dialog when clicked, and AcceptButton lets Enter do
            // the same.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(273, 105) };
            Controls.Add(label);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
