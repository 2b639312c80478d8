using System.Collections.Generic;

namespace belroMex
{
    public class InstallEngine
    {
        InstallerCore core;
        InstallerCore.InstallSet installSet;
        InstallerCore.SetupStart onSetupStart;
        InstallerCore.SetupProgress onSetupProgress;
        InstallerCore.SetupDone onSetupDone;
        InstallerCore.UninstallStep onUninstallStep;

        public class InstallItem
        {
            public InstallerCore.Product Product { get; set; }
            public string Name { get; set; } = "";
            public string Version { get; set; } = "";
            public string FileName { get; set; } = "";
            public string DestPath { get; set; } = "";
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
    }
}
