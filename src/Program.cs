/*
 * Starts the application by loading license settings from a file beside the executable. If the
 * license is invalid, it shows a notice and, if the user confirms, opens a download page in the
 * browser, but only when a DNS lookup of the site returns addresses; any error is swallowed.
 * Otherwise it runs the main form.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

static class Program {

    /// <summary>
    /// The main entry point for the CapLoader application. Loads the GUI.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        LicenseManager.Initialize(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "hisp.conf.xml");

        // check license, open browser if not
        if (!LicenseManager.GetInstance().IsLicenseValid()) {
            DialogResult dsl = MessageBox.Show("Please download a Hex-Rays Student License to use this software for free, open source purposes.  You will be taken to the materials web page.", "Cap-Loader Software License", MessageBoxButtons.OKCancel, MessageBoxIcon.Stop);
            if (dsl == DialogResult.OK) {
                try {
                    System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostEntry("hex-rays.com");
                    if (null != hostEntry && hostEntry.AddressList.Length > 0) {
                        System.Diagnostics.Process.Start("http://www.hex-rays.com/delivery_student/");
                    }
                } catch { }
            }
        } else {
            // Both rendering settings must be applied before the first form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
