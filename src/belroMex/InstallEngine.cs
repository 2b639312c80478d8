/*
 * Drives one install or uninstall run for InstallerCore through a FileManager and reports each
 * step back through the delegates it was built with. RunAsync prepares the FileManager: install
 * directory, log sink, web path, an optional local source folder beside the installer, and a temp
 * folder. It closes the FileManager at the end whatever happens. The install path builds an
 * ordered list of InstallItems from the install set, downloads each missing archive, then unzips
 * it or installs it as a VS extension. It then writes registry values and a machine environment
 * variable, and on failure removes the folders unzipped so far and rethrows. The uninstall path
 * removes the extensions, the install folder, the registry key and the variable. Report and the
 * FileManager progress handler share curItem and curAction, so every progress event is tagged with
 * the item and step in progress.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using calneRen;
using obreRex;

namespace belroMex
{
    /// <summary>
    /// Runs the install set that InstallerCore planned (or the uninstall) through obreRex.FileManager
    /// and reports each step through the delegates handed over in InstallerCore.CreateInstallEngine.
    /// </summary>
    public class InstallEngine
    {
        /// <summary>
        /// Source of paths, versions, flags and logging; RunAsync may also set its InstallPath.
        /// </summary>
        InstallerCore core;
        /// <summary>
        /// Flags that decide which products go into the list InstallAsync builds.
        /// </summary>
        InstallerCore.InstallSet installSet;
        /// <summary>
        /// Callbacks handed in by InstallerCore; each may be null, so every call goes through
        /// ?.Invoke.
        /// </summary>
        InstallerCore.SetupStart onSetupStart;
        InstallerCore.SetupProgress onSetupProgress;
        InstallerCore.SetupDone onSetupDone;
        InstallerCore.UninstallStep onUninstallStep;

        /// <summary>
        /// Created anew in each RunAsync call and closed in its finally block.
        /// </summary>
        FileManager fileManager;
        /// <summary>
        /// Item the running step belongs to; Report reads its FileName, so it must be set before
        /// each first Report call for that item.
        /// </summary>
        InstallItem curItem;
        /// <summary>
        /// Last step passed to Report, or Rollback; the FileManager progress handler reuses it to
        /// tag percentages raised inside a download, unzip or removal.
        /// </summary>
        InstallerCore.InstallAction curAction;

        /// <summary>
        /// One unit of work: either an archive unpacked to DestPath, or, for VS extensions, a .vsix
        /// installed into the instance at DestPath identified by VSInstanceID.
        /// </summary>
        public class InstallItem
        {
            public InstallerCore.Product Product { get; set; }
            public string Name { get; set; } = "";
            public string Version { get; set; } = "";
            public string FileName { get; set; } = "";
            public string DestPath { get; set; } = "";
            public string VSInstanceID { get; set; } = "";
        }

        public InstallEngine(InstallerCore core, InstallerCore.InstallSet installSet, InstallerCore.SetupStart onSetupStart, InstallerCore.SetupProgress onSetupProgress, InstallerCore.SetupDone onSetupDone, InstallerCore.UninstallStep onUninstallStep)
        {
            this.core = core;
            this.installSet = installSet;
            this.onSetupStart = onSetupStart;
            this.onSetupProgress = onSetupProgress;
            this.onSetupDone = onSetupDone;
            this.onUninstallStep = onUninstallStep;
        }

        /// <summary>
        /// Installs the set, or uninstalls everything when the core is in uninstall mode. A failed
        /// install is rolled back and its exception thrown on.
        /// </summary>
        public async Task RunAsync()
        {
            // A first install has no path yet and takes FileManager's default install directory.
            fileManager = new FileManager();
            // Only a fresh install gets the default directory; an uninstall keeps whatever path
            // the core holds, even an empty one.
            if (string.IsNullOrEmpty(core.InstallPath) && core.UninstallMode == false) core.InstallPath = fileManager.InstallDir;
            fileManager.InstallDir = core.InstallPath;
            fileManager.OnWriteLog += core.Log;

            // A LOCAL_SOURCE_PATH folder next to the installer binary is passed as local source
            // when it exists; otherwise null is passed, and, as the FileManager tests show, Init
            // then uses the temp folder given here.
            string localSource = Path.Combine(Path.GetDirectoryName(core.InstallerBinary), InstallerCore.LOCAL_SOURCE_PATH);
            // The temp folder name ends in a GUID in N format (32 hex digits, no hyphens), so
            // repeated runs do not share one folder.
            fileManager.Init(core.InstallerWebPath, Directory.Exists(localSource) ? localSource : null, Path.Combine(Path.GetTempPath(), "pelvovo.sdk.setup." + Guid.NewGuid().ToString("N")));
            try
            {
                if (core.UninstallMode) await UninstallAsync().ConfigureAwait(false);
                else await InstallAsync().ConfigureAwait(false);
            }
            finally
            {
                // Runs on success and failure alike, so a temp folder taken by Init is removed
                // even after a rollback.
                fileManager.Close();
            }
        }

        async Task InstallAsync()
        {
            // SetPaths is called before the path tables below are indexed by each available
            // version.
            core.SetPaths();

            var items = new List<InstallItem>();
            // List order is install order: build tools, platform libraries, ARM and x64 compilers,
            // SDK, then the extension once per selected VS instance.
            if (installSet.BuildTools) items.Add(NewItem(InstallerCore.Product.BuildTools, "Build tools", "1.0", "pelvovo.build-tools.1.0.zip", core.AppPlatformBuildToolsDir));
            if (installSet.AppPlatformLibs) items.Add(NewItem(InstallerCore.Product.AppPlatformLibs, "App-Platform libraries", core.AppPlatformLibVersionAvailable, "pelvovo.app-platform-libs." + core.AppPlatformLibVersionAvailable + ".zip", core.AppPlatformLibsPaths[core.AppPlatformLibVersionAvailable]));
            if (installSet.ARMCompiler) items.Add(NewItem(InstallerCore.Product.ARMCompiler, "GCC compiler (ARM)", core.ARMCompilerVersionAvailable, "pelvovo.gcc.arm." + core.ARMCompilerVersionAvailable + ".zip", core.ARMCompilerPaths[core.ARMCompilerVersionAvailable]));
            if (installSet.x64Compiler) items.Add(NewItem(InstallerCore.Product.x64Compiler, "GCC compiler (x86_64)", core.x64CompilerVersionAvailable, "pelvovo.gcc.x86_64." + core.x64CompilerVersionAvailable + ".zip", core.x64CompilerPaths[core.x64CompilerVersionAvailable]));
            if (installSet.SDK) items.Add(NewItem(InstallerCore.Product.SDKLibs, "SDK 13r1", core.SDKVersionAvailable, "pelvovo.sdk.13r1." + core.SDKVersionAvailable + ".zip", core.SDKPaths[core.SDKVersionAvailable]));
            // The extension is skipped when the core records that the user cancelled it; Program
            // uses the same test to decide whether VS must be closed first.
            if (installSet.VSExtension && core.VSExtensionInstalledCanceledByUser == false)
            {
                foreach (var vs in core.VSVersionsInstalled)
                {
                    // Here DestPath holds the VS instance path rather than a target folder, and
                    // the instance ID travels along for the VSIX installer.
                    if (vs.InstallExtension) items.Add(NewItem(InstallerCore.Product.VSExtension, vs.ProductName, core.VSExtensionVersionAvailable, "obreRex." + core.VSExtensionVersionAvailable + ".vsix", vs.Path, vs.InstanceID));
                }
            }
            // Subscribers get the whole planned list before any download starts.
            onSetupStart?.Invoke(items);

            // Percentages raised inside FileManager calls are reported under the last action set
            // by Report; after a failure curAction is Rollback, so removal progress shows as
            // rollback.
            fileManager.OnProgress += (progress, detail) => Report(curAction, progress);
            var unpackedDirs = new List<string>();
            try
            {
                foreach (var item in items)
                {
                    curItem = item;
                    Report(InstallerCore.InstallAction.StartingNextAction, 0);
                    // Download only when FileManager does not already have the file.
                    if (fileManager.FileExists(item.FileName) == false)
                    {
                        Report(InstallerCore.InstallAction.Downloading, 0);
                        await fileManager.DownloadFileAsync(item.FileName).ConfigureAwait(false);
                    }

                    if (item.Product == InstallerCore.Product.VSExtension)
                    {
                        // CheckOfflineFile then points LocalFile at the copy in LocalDir and
                        // throws when that file is missing, as the FileManager tests show.
                        var vsixFile = new SDKItemFile("", item.FileName, "", SDKItemFile.Actions.VSIX_SETUP, "", null);
                        fileManager.CheckOfflineFile(vsixFile);
                        var vsix = new SDKExtensionInstallation() { VSPath = item.DestPath, VSProductName = item.Name, VSInstanceID = item.VSInstanceID, vsixFile = vsixFile };
                        // Each extension install writes its own log next to the core's log file.
                        await fileManager.InstallVSIXAsync(vsix, core.LogFile + ".vsix.log").ConfigureAwait(false);
                    }
                    else
                    {
                        // Recorded before unzipping, so a folder left half filled by a failed
                        // unzip is removed by the rollback too.
                        unpackedDirs.Add(item.DestPath);
                        Report(InstallerCore.InstallAction.Decompressing, 0);
                        await fileManager.UnzipFileAsync(item.FileName, item.DestPath).ConfigureAwait(false);
                        // UnzipFileAsync reports the share done before each entry (0, 33, 66 for
                        // three entries in the tests) and does not reach 100 there, so completion
                        // is reported here.
                        Report(InstallerCore.InstallAction.Decompressing, 100);
                    }
                }

                // The environment step has no archive, so curItem becomes an item of product
                // Installer with an empty FileName for Report to use.
                curItem = new InstallItem() { Product = InstallerCore.Product.Installer, Name = "Environment" };
                Report(InstallerCore.InstallAction.SettingEnvironment, 0);
                // Opens the 32-bit view of HKLM and creates the product key if it is missing; the
                // using block closes the key after the values are written.
                using (RegistryKey obreRexKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey("Software\\pelvovo\\obreRex"))
                {
                    obreRexKey.SetValue("Company", core.CompanyName);
                    obreRexKey.SetValue("CompanySDK", core.CompanyNameSDK);
                    obreRexKey.SetValue("SSHTerminalBinary", core.SSHTerminalBinary);
                    obreRexKey.SetValue("WinSCPBinary", core.WinSCPBinary);
                    obreRexKey.SetValue("SDKToolsDir", core.SDKToolsDir);
                    obreRexKey.SetValue("SDKRootDir", core.SDKRootDir);
                    obreRexKey.SetValue("AppPlatformStore", core.VSConnectionStore);
                }
                // Machine-wide variable holding the install path; uninstall clears the same name.
                Environment.SetEnvironmentVariable("PELVOVO-SDK", core.InstallPath, EnvironmentVariableTarget.Machine);
                Report(InstallerCore.InstallAction.SettingEnvironment, 100);
            }
            catch (Exception e)
            {
                // Rollback removes only the unzipped folders; extensions already installed and
                // registry values stay as they are.
                core.Log("Setup failed: " + e.Message + " - rolling back.");
                // Set directly rather than through Report, so no progress call marks the start;
                // progress from the removals below carries this action.
                curAction = InstallerCore.InstallAction.Rollback;
                foreach (string dir in unpackedDirs)
                {
                    await fileManager.RemoveDirectoryAsync(dir).ConfigureAwait(false);
                }
                core.Log("Rollback done.");
                // A bare throw keeps the original stack trace; onSetupDone is not called on this
                // path.
                throw;
            }

            onSetupDone?.Invoke();
        }

        async Task UninstallAsync()
        {
            // With no earlier installation nothing is touched, but onSetupDone still runs below.
            if (core.FirstTimeInstall == false)
            {
                foreach (var vs in core.VSVersionsInstalled)
                {
                    // Only instances reporting the extension installed are handled, each with a 0
                    // and a 100 step around the uninstall by InstallerCore.VSID.
                    if (vs.ExtensionInstalled == false) continue;
                    onUninstallStep?.Invoke(vs.ProductName, 0);
                    var vsix = new SDKExtensionInstallation() { VSPath = vs.Path, VSProductName = vs.ProductName, VSInstanceID = vs.InstanceID, InstalledExtensionID = InstallerCore.VSID };
                    await fileManager.UninstallVSIXAsync(vsix, core.LogFile + ".vsix.log").ConfigureAwait(false);
                    onUninstallStep?.Invoke(vs.ProductName, 100);
                }

                if (Directory.Exists(core.InstallPath))
                {
                    // Folder removal progress is reported with the install path as the step name.
                    fileManager.OnProgress += (progress, detail) => onUninstallStep?.Invoke(core.InstallPath, progress);
                    FileManager.RemoveReadonlyFlagsRecursive(core.InstallPath);
                    await fileManager.RemoveDirectoryAsync(core.InstallPath).ConfigureAwait(false);
                }

                // false makes a missing key no error, so the uninstall goes on without one.
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree("Software\\pelvovo\\obreRex", false);
                // A null value deletes the variable.
                Environment.SetEnvironmentVariable("PELVOVO-SDK", null, EnvironmentVariableTarget.Machine);
            }
            else
            {
                core.Log("No installation found - nothing to remove.");
            }

            onSetupDone?.Invoke();
        }

        InstallItem NewItem(InstallerCore.Product product, string name, string version, string fileName, string destPath, string vsInstanceID = "")
        {
            return new InstallItem() { Product = product, Name = name, Version = version, FileName = fileName, DestPath = destPath, VSInstanceID = vsInstanceID };
        }

        /// <summary>
        /// Stores the action for later progress events, then notifies with curItem; a null curItem
        /// would throw here, so callers set it first.
        /// </summary>
        void Report(InstallerCore.InstallAction action, int progress)
        {
            curAction = action;
            onSetupProgress?.Invoke(curItem, action, progress, curItem.FileName);
        }
    }
}
