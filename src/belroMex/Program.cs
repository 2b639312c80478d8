using System;
using System.Windows.Forms;

namespace belroMex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            InstallerCore core = new InstallerCore();
            if (core.ParseArgs(args) == false) return;

            try
            {
                core.Init();
                if (core.Initialized == false)
                {
                    MessageBox.Show("Your system does not meet the requirements of pelvovo SDK Setup (" + core.WindowsVersionStr + ")." + Environment.NewLine + Environment.NewLine + "Please see the log file for details: " + core.LogFile, "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (core.NewInstallerVersionAvailable)
                {
                    MessageBox.Show("pelvovo SDK Setup version " + core.InstallerVersionAvailable + " is available. Please use the new version.", "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            catch (Exception e)
            {
                core.Log("ERROR: " + e.Message);
                MessageBox.Show(e.Message + Environment.NewLine + Environment.NewLine + "Please see the log file for details: " + core.LogFile, "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
