/*
 * Entry point that runs the setup end to end through InstallerCore. It parses the arguments and
 * initializes the core. It stops with a message box when the system fails its checks, when a newer
 * setup exists, when nothing needs installing, or when VS is running while extensions would be
 * touched. It then hooks logging handlers onto the core's events and lets the core build an
 * InstallEngine. It blocks until RunAsync finishes and shows success or the error in a message
 * box.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace belroMex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            InstallerCore core = new InstallerCore();
            // ParseArgs returning false ends the program at once, without a message.
            if (core.ParseArgs(args) == false) return;

            try
            {
                core.Init();
                // Init signals unmet requirements through Initialized rather than an exception;
                // the message names the Windows version string and the log file.
                if (core.Initialized == false)
                {
                    MessageBox.Show("Your system does not meet the requirements of pelvovo SDK Setup (" + core.WindowsVersionStr + ")." + Environment.NewLine + Environment.NewLine + "Please see the log file for details: " + core.LogFile, "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // A newer setup version stops this one before anything is planned.
                if (core.NewInstallerVersionAvailable)
                {
                    MessageBox.Show("pelvovo SDK Setup version " + core.InstallerVersionAvailable + " is available. Please use the new version.", "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                InstallerCore.InstallSet installSet = core.GetInstallSet();
                // An uninstall goes ahead even when the install set is empty.
                if (core.UninstallMode == false && installSet.NothingToInstall)
                {
                    MessageBox.Show("All components of the pelvovo SDK are up to date.", "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Uninstall touches VS when any extension is installed; install touches it when
                // the extension is in the set and not cancelled, the same test InstallAsync
                // applies.
                bool touchesVS = core.UninstallMode ? core.VSExtensionsInstalled : installSet.VSExtension && core.VSExtensionInstalledCanceledByUser == false;
                if (touchesVS && core.VSRunning())
                {
                    MessageBox.Show("Please close all instances of Visual Studio and start the setup again.", "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // One log line per item and step; the percents in between are not logged.
                InstallEngine.InstallItem lastItem = null;
                InstallerCore.InstallAction lastAction = InstallerCore.InstallAction.StartingNextAction;
                string lastStep = null;
                // One log line per planned item, with name, version and archive name.
                core.OnSetupStart += items => items.ForEach(i => core.Log("Setup item: " + i.Name + " " + i.Version + " (" + i.FileName + ")"));
                core.OnSetupProgress += (item, action, progress, fileName) =>
                {
                    // InstallItem defines no equality of its own, so == compares references; the
                    // Environment item is a single object, so its 0 and 100 reports log once.
                    if (item == lastItem && action == lastAction) return;
                    lastItem = item;
                    lastAction = action;
                    core.Log(action + ": " + item.Name + " (" + fileName + ")");
                };
                core.OnUninstallStep += (name, progress) =>
                {
                    // Each VS instance is reported at 0 and 100 under one name and the folder
                    // removal at every percent under the install path; a name logs only when it
                    // differs from the last.
                    if (name == lastStep) return;
                    lastStep = name;
                    core.Log("Removing " + name);
                };
                core.OnSetupDone += () => core.Log("Setup done.");

                InstallEngine engine = core.CreateInstallEngine(installSet);
                // RunAsync runs on a pool thread while this STA thread blocks; GetResult rethrows
                // the engine's own exception rather than an AggregateException, so the catch below
                // shows its message.
                Task.Run(() => engine.RunAsync()).GetAwaiter().GetResult();
                MessageBox.Show(core.UninstallMode ? "The pelvovo SDK has been removed." : "The pelvovo SDK has been installed to " + core.InstallPath + ".", "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                // A failed install has already been rolled back inside the engine; this only logs
                // and shows the message.
                core.Log("ERROR: " + e.Message);
                MessageBox.Show(e.Message + Environment.NewLine + Environment.NewLine + "Please see the log file for details: " + core.LogFile, "pelvovo SDK Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
