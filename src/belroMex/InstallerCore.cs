/*
 * Detects what is already installed for an SDK toolchain on Windows, compares it with the product
 * versions a JSON manifest offers, and decides what needs installing. The constructor opens a
 * timestamped log that every later step appends to. ParseArgs reads the command line, then Init
 * runs the checks in a fixed order: operating system and .NET, the registry, the manifest (read
 * locally or downloaded), the environment, the install folders, Visual Studio instances with their
 * extension, and finally the reduction of each version list to its newest entry. GetInstallSet
 * turns those results into a cached set of install flags, and CreateInstallEngine hands this
 * object and the event handlers to an InstallEngine. The version lists that ReadJSON fills drive
 * SetPaths, CheckInstalledItems and CheckVersions, so ReadJSON must run before them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

using obreRex;

namespace belroMex
{
    /// <summary>
    /// Holds the whole detected state as properties, most with private setters, so callers only
    /// read what Init has found; nothing in this class re-runs a check on its own.
    /// </summary>
    public class InstallerCore
    {
        public static string INSTALLER_GUID = "{2DEBF7A4-CBC1-4CAE-B1A1-4A6F2E69AC9D}";
        /// <summary>
        /// Name of the folder next to the executable where ReadJSON looks for a local belroMex.json
        /// before it tries the download.
        /// </summary>
        public static string LOCAL_SOURCE_PATH = "archives";

#region Prod-Data
        /// <summary>
        /// Identity Id that GetExtensionVersion requires in an extension manifest; a manifest with
        /// any other Id is treated as a different extension.
        /// </summary>
        public static string VSID = "obreRexPackage.d5e92965-1253-414f-a7ec-c3feba9c73ee";

        /// <summary>
        /// Values are numbered from 0 in declaration order, so inserting a member shifts the
        /// numbers of every member after it.
        /// </summary>
        public enum Product
        {
            BuildTools = 0,
            AppPlatformLibs,
            ARMCompiler,
            x64Compiler,
            SDKGitHub,
            SDKLibs,
            VSExtension,
            Installer,
            Internal,
        }

        /// <summary>
        /// Stage reported to SetupProgress handlers together with a progress value and a file name.
        /// </summary>
        public enum InstallAction
        {
            StartingNextAction = 0,
            Downloading,
            Decompressing,
            SettingEnvironment,
            Rollback
        }
#endregion

        /// <summary>
        /// Cache for GetInstallSet; it is built on the first call and returned unchanged on every
        /// later call.
        /// </summary>
        InstallSet curInstallSet = null;

        /// <summary>
        /// Install decisions per product. NothingToInstall and NeedInstallAll are derived from the
        /// six product flags at build time, so setting a product flag afterwards leaves them stale.
        /// </summary>
        public class InstallSet
        {
            public bool BuildTools { get; set; }
            public bool AppPlatformLibs { get; set; }
            public bool ARMCompiler { get; set; }
            public bool x64Compiler { get; set; }
            public bool SDK { get; set; }
            public bool VSExtension { get; set; }
            /// <summary>
            /// True when either compiler flag is set.
            /// </summary>
            public bool NeedInstallCompiler { get; set; }
            public bool NeedUpdateInstaller { get; set; }
            public bool NothingToInstall { get; set; }
            /// <summary>
            /// True only when all six product flags are true.
            /// </summary>
            public bool NeedInstallAll { get; set; }
        }

        /// <summary>
        /// Set when the registry key is missing, and also later by CheckInstalledItems when the
        /// registered path cannot be used.
        /// </summary>
        public bool FirstTimeInstall { get; private set; }
        public bool VSExtensionsInstalled { get; private set; }
        public bool VSExtensionInstalledCanceledByUser { get; set; }

        public bool WindowsVersionMatch { get; private set; }
        public bool DotNETVersionMatch { get; private set; }

        public bool AppPlatformToolsInstalled { get; private set; }
        public bool NeedClose { get; private set; }

        /// <summary>
        /// Integer read from the manifest's deploy-version entry; 0 when the entry is missing or
        /// not an integer.
        /// </summary>
        public int SDKDeployVersion { get; private set; }
        public bool NewInstallerVersionAvailable { get; private set; }
        public bool UninstallMode { get; set;  }
        /// <summary>
        /// Process id given by the installerpid argument; 0 when the argument is absent or not an
        /// integer.
        /// </summary>
        public int CallingInstallerEXE { get; private set; }
        /// <summary>
        /// Set at the end of Init, or early by CheckInstallerVersion when a newer installer is
        /// available; it stays false when the Windows or .NET check fails.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Value of the SDK environment variable, or InstallPath as a fallback for an existing
        /// installation; reset to empty when the installation turns out to be unusable.
        /// </summary>
        public string EnvVariable { get; private set; } = "";
        /// <summary>
        /// Expanded form of SDKToolsDir after ReadRegistry; empty for a first-time install.
        /// </summary>
        public string InstallPath { get; set; } = "";

        public string CompanyName { get; set; } = "";
        public string CompanyNameSDK { get; set; } = "";

        public string SSHTerminalBinary { get; set; } = "";
        public string WinSCPBinary { get; set; } = "";

        /// <summary>
        /// These three hold paths with unexpanded environment references, either from the registry
        /// or from the defaults in ReadRegistry.
        /// </summary>
        public string SDKRootDir { get; private set; } = "";
        public string SDKToolsDir { get; private set; } = "";
        public string VSConnectionStore { get; private set; } = "";

        /// <summary>
        /// One entry per Visual Studio instance that CheckVSExtension accepted, in the order
        /// vswhere reported them.
        /// </summary>
        public List<VSVersion> VSVersionsInstalled = new List<VSVersion>();

        /// <summary>
        /// Newest version per product from the manifest, set by CheckVersions; empty until then and
        /// in uninstall mode.
        /// </summary>
        public string AppPlatformLibVersionAvailable { get; private set; } = "";
        public string ARMCompilerVersionAvailable { get; private set; } = "";
        public string x64CompilerVersionAvailable { get; private set; } = "";
        public string SDKVersionAvailable { get; private set; } = "";
        public string VSExtensionVersionAvailable { get; private set; } = "";

        /// <summary>
        /// Newest version per product found on disk, set by CheckVersions from the installed lists;
        /// empty means nothing was found.
        /// </summary>
        public string AppPlatformLibVersionInstalled { get; private set; } = "";
        public string ARMCompilerVersionInstalled { get; private set; } = "";
        public string x64CompilerVersionInstalled { get; private set; } = "";
        public string SDKVersionInstalled { get; private set; } = "";

        public string WindowsVersionStr { get; private set; } = "";

        public string AppPlatformBuildToolsDir { get; private set; } = "";
        /// <summary>
        /// Keyed by manifest version string, valued by the folder SetPaths derives for it; the
        /// other three path dictionaries follow the same rule.
        /// </summary>
        public Dictionary<string, string> AppPlatformLibsPaths { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> ARMCompilerPaths { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> x64CompilerPaths { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> SDKPaths { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Version keys whose folder exists and is not empty, collected by CheckInstalledItems;
        /// SDKInstalled instead holds the raw first line of build.txt.
        /// </summary>
        public List<string> AppPlatformLibsInstalled { get; } = new List<string>();
        public List<string> ARMCompilerInstalled { get; } = new List<string>();
        public List<string> x64CompilerInstalled { get; } = new List<string>();
        public List<string> SDKInstalled { get; } = new List<string>();

        public string InstallerVersionAvailable { get; private set; } = "";
        public string InstallerVersionUsed { get; private set; } = "";
        public string InstallerBinary { get; private set; } = "";

        /// <summary>
        /// Base location for the manifest; ReadJSON appends "/belroMex.json" to it, so it may be a
        /// web folder or a file URI.
        /// </summary>
        public string InstallerWebPath { get; set; } = Types.DEFAULT_INSTALLER_WEB_PATH;

        /// <summary>
        /// Path of the log created in the temp folder at construction; Log appends to it.
        /// </summary>
        public string LogFile { get; private set; } = "";

        /// <summary>
        /// Version strings listed in the manifest, in manifest order, filled by ReadJSON and never
        /// cleared here.
        /// </summary>
        private List<string> AppPlatformLibVersions { get; } = new List<string>();
        private List<string> ARMCompilerVersions { get; } = new List<string>();
        private List<string> x64CompilerVersions { get; } = new List<string>();
        private List<string> SDKVersions { get; } = new List<string>();

        /// <summary>
        /// Builds the object and starts the log; no detection runs until Init is called.
        /// </summary>
        public InstallerCore()
        {
            // Set before InitLogFile because the log header prints this version.
            InstallerVersionUsed = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            InstallerBinary = Application.ExecutablePath;

            // Runs in the constructor so that every Log call afterwards has a file to append to.
            InitLogFile();
        }
#region Setup
        /// <summary>
        /// Help text shown in the message box whenever an argument is rejected.
        /// </summary>
        private static string Args = "webPath=<path>\t\tThe path to download the files - can be" + Environment.NewLine +
                                     "\t\t\ta web directory or a directory on the system" + Environment.NewLine +
                                     "\t\t\tas URI." + Environment.NewLine +
                                     "uninstall\t\t\tStart the uninstalling routine." + Environment.NewLine + Environment.NewLine +
                                    "Paraneters can be given in Windows (/) or Linux (--) format.";
        /// <summary>
        /// Accepts each argument as /name or --name with an optional =value; the name is matched
        /// case-insensitively, the value keeps its case. Returns false at the first rejected
        /// argument after showing the help, leaving settings from earlier arguments in place.
        /// </summary>
        public bool ParseArgs(string[] args)
        {
            // Stripped from both ends of a value, so --webPath="C:\files" yields C:\files.
            char[] charsToTrim = { ' ', '\'', '"' };

            foreach (string arg in args)
            {
                string curArg = null;
                // A slash prefix is taken regardless of length, while the double-dash form below
                // needs more than three characters, so "--ab" is rejected.
                if (arg[0] == '/')
                {
                    curArg = arg.Substring(1);
                }
                else if(arg.Length > 3 && arg[0] == '-' && arg[1] == '-')
                {
                    curArg = arg.Substring(2);
                }
                else
                {
                    MessageBox.Show("Unkown argument '" + arg + "'. Valid arguments:" + Environment.NewLine + Environment.NewLine + Args, "pelvovo SDK Setup", MessageBoxButtons.OK);
                    return false;
                }

                string val = "";
                // Only the first '=' splits, so a value may itself contain '='.
                int curValPos = curArg.IndexOf('=');
                if (curValPos != -1)
                {
                    val = curArg.Substring(curValPos + 1).Trim(charsToTrim);
                    curArg = curArg.Substring(0, curValPos);
                }
                // Lowercased after the value is cut off, so only the name loses its case.
                curArg = curArg.ToLower();

                switch (curArg)
                {
                    case "webpath":
                        InstallerWebPath = val;
                        break;
                    case "uninstall":
                        UninstallMode = true;
                        break;
                    case "installerpid":
                        int pid;
                        // A non-numeric pid is ignored silently and the argument still counts as
                        // valid.
                        if (int.TryParse(val, out pid))
                        {
                            CallingInstallerEXE = pid;
                        }
                        break;
                    default:
                        MessageBox.Show("Unkown argument '" + arg + "'. Valid arguments:" + Environment.NewLine + Environment.NewLine + Args, "pelvovo SDK Setup", MessageBoxButtons.OK);
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs detection once. In uninstall mode only the registry and Visual Studio are examined;
        /// in install mode a newer installer version stops the run right after the manifest is
        /// read.
        /// </summary>
        public void Init()
        {
            CheckWindowsVersion();
            CheckDotNETVersion();
            // Leaves Initialized false, which is how callers can tell the system check failed.
            if (WindowsVersionMatch == false || DotNETVersionMatch == false) return;

            ReadRegistry();

            if (UninstallMode == false)
            {
                ReadJSON();
                // Returns before the environment, folders, Visual Studio and CheckVersions run, so
                // only the installer version data is valid in this case.
                if (CheckInstallerVersion() == true)
                    return;
                ReadEnvironment();
                CheckInstalledItems();
            }

            // Runs before CheckVersions, so the Visual Studio lines that CheckVersions writes to
            // the log see the instances found here.
            CheckVSExtension();

            if (UninstallMode == false)
            {
                CheckVersions();
            }

            Initialized = true;
        }
        #endregion

        #region Log
        /// <summary>
        /// Names the file with the current local time and writes the header lines.
        /// </summary>
        private void InitLogFile()
        {
            // The timestamp goes to the second, so two instances started within the same second
            // share one file name.
            LogFile = Path.Combine(Path.GetTempPath(), "pelvovo.sdk.install." + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".log");

            // Creates the file empty, or truncates an existing one, and closes the handle so Log
            // can append.
            File.CreateText(LogFile).Close();

            Log("pelvovo SDK Setup v" + InstallerVersionUsed);
            Log("(c) 2018 pelvovo AG");
            Log("All rights reserved.");
            Log("");
            Log("Initializing setup...");
        }

        /// <summary>
        /// Opens, appends and closes the file on each call, prefixing the current local date and
        /// time.
        /// </summary>
        public void Log(string s)
        {
            File.AppendAllText(LogFile, DateTime.Now.ToString() + " " + s + Environment.NewLine);
        }
        #endregion

        #region Check Config
        /// <summary>
        /// Reads the product manifest and fills the available-version data. Each validation failure
        /// records a message and returns; the finally block then logs it and throws one generic
        /// exception, so any failure here aborts Init.
        /// </summary>
        private void ReadJSON()
        {
            string errorMes = null;
            bool logError = true;

            try
            {
                byte[] dlBytes;

                // A belroMex.json in the local archives folder next to the executable takes
                // priority over the download.
                string localJSONfile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), LOCAL_SOURCE_PATH, "belroMex.json");
                if (File.Exists(localJSONfile))
                {
                    dlBytes = File.ReadAllBytes(localJSONfile);
                }
                else
                {
                    // Downloads from InstallerWebPath only when no local manifest exists.
                    WebClient client = new WebClient();
                    dlBytes = client.DownloadData(InstallerWebPath + "/belroMex.json");
                }

                JavaScriptSerializer ser = new JavaScriptSerializer();
                // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
                // object arrays, which is why the lookups below cast to those types.
                Dictionary<string, object> json = (Dictionary<string, object>)ser.DeserializeObject(Encoding.UTF8.GetString(dlBytes));

                // The manifest must name product "belroMex"; a non-string value fails the cast and
                // lands in the catch.
                if(json.ContainsKey("product") == false || ((string)json["product"]).Equals("belroMex") == false)
                {
                    errorMes = "JSON failure: property 'product' not found or doesnt equal 'belroMex'";
                    return;
                }

                // Kept as text; CheckInstallerVersion compares it part by part against the running
                // assembly version.
                InstallerVersionAvailable = json.ContainsKey("version") ? (string)json["version"] : "";
                if (string.IsNullOrEmpty(InstallerVersionAvailable) == true)
                {
                    errorMes = "JSON failure: property 'version' is invalid or missing.";
                    return;
                }

                SDKDeployVersion = 0;
                int deployVersion;
                // deploy-version must be a JSON string; a JSON number fails the cast to string and
                // ends in the catch with an invalid-cast message.
                if (json.ContainsKey("deploy-version") && int.TryParse((string)json["deploy-version"], out deployVersion))
                {
                    SDKDeployVersion = deployVersion;
                }

                // A missing or empty products object is rejected before any product list is read.
                var products = json.ContainsKey("products") ? (Dictionary<string, object>)json["products"] : new Dictionary<string, object>();
                if (products.Count == 0)
                {
                    errorMes = "JSON failure: property 'products' is invalid or missing.";
                    return;
                }

                // Each of the four product lists must be a non-empty array, and each element must
                // be a string, since the foreach casts every element and throws on anything else.
                var AppPlatformLibVersionsTemp = products.ContainsKey("app-platform-libs") ? (Array)products["app-platform-libs"] : null;
                if (AppPlatformLibVersionsTemp == null || AppPlatformLibVersionsTemp.Length == 0)
                {
                    errorMes = "JSON failure: property 'app-platform-libs' is invalid or missing.";
                    return;
                }
                foreach (string sl in AppPlatformLibVersionsTemp)
                {
                    AppPlatformLibVersions.Add(sl);
                }

                var ARMCompilerVersionsTemp = products.ContainsKey("arm-compiler") ? (Array)products["arm-compiler"] : null;
                if (ARMCompilerVersionsTemp == null || ARMCompilerVersionsTemp.Length == 0)
                {
                    errorMes = "JSON failure: property 'arm-compiler' is invalid or missing.";
                    return;
                }
                foreach (string sl in ARMCompilerVersionsTemp)
                {
                    ARMCompilerVersions.Add(sl);
                }

                var x64CompilerVersionsTemp = products.ContainsKey("x64-compiler") ? (Array)products["x64-compiler"] : null;
                if (x64CompilerVersionsTemp == null || x64CompilerVersionsTemp.Length == 0)
                {
                    errorMes = "JSON failure: property 'x64-compiler' is invalid or missing.";
                    return;
                }
                foreach (string sl in x64CompilerVersionsTemp)
                {
                    x64CompilerVersions.Add(sl);
                }

                // The SDK list is read from the key sdk-13r1, which matches the sdk\13r1 folder
                // used by SetPaths and CheckInstalledItems.
                var SDKVersionsTemp = products.ContainsKey("sdk-13r1") ? (Array)products["sdk-13r1"] : null;
                if (SDKVersionsTemp == null || SDKVersionsTemp.Length == 0)
                {
                    errorMes = "JSON failure: property 'sdk-13r1' is invalid or missing.";
                    return;
                }
                foreach (string sl in SDKVersionsTemp)
                {
                    SDKVersions.Add(sl);
                }

                // Unlike the product lists, the extension entry is a single version string.
                VSExtensionVersionAvailable = products.ContainsKey("VSExtension") ? (string)products["VSExtension"] : "";
                if (string.IsNullOrEmpty(VSExtensionVersionAvailable) == true)
                {
                    errorMes = "JSON failure: property 'VSExtension' is invalid or missing.";
                    return;
                }
            }
            catch (Exception e)
            {
                // Prefers the inner exception's message, which for a failed download carries the
                // underlying cause.
                errorMes = e.InnerException == null ? e.Message : e.InnerException.Message;
                Log("InstallerCore.ReaseJSON() failed: " + errorMes);
            }
            finally
            {
                // errorMes is set both by the validation returns and by the catch, so a caught
                // exception is logged twice and then rethrown as the generic exception.
                if (errorMes != null)
                {
                    if (logError == true)
                    {
                        Log("Parsing belroMex.json failed: " + errorMes);
                    }
                    throw new Exception("Error while downloading or parsing configuration, please see the log for details");
                }
            }
        }

        /// <summary>
        /// Returns true, and marks the object initialized, when the manifest's installer version is
        /// greater than the running entry assembly's version; equal or lower returns false.
        /// </summary>
        private bool CheckInstallerVersion()
        {
            string installerVersionUsed = Assembly.GetEntryAssembly().GetName().Version.ToString();
            string newestVersion = GetGreaterVersionString(installerVersionUsed, InstallerVersionAvailable);

            // A tie returns the first argument unchanged, so equal versions never trigger the
            // update path.
            if (newestVersion != installerVersionUsed)
            {
                NewInstallerVersionAvailable = true;
                Initialized = true; // for reporting the new version we are initialized enough!
                return true;
            }

            return false;
        }
        #endregion

        #region Check Installation
        /// <summary>
        /// Fills company names, tool paths and InstallPath from the 32-bit registry view, or sets
        /// first-time defaults when the key is missing.
        /// </summary>
        private void ReadRegistry()
        {
            RegistryKey obreRexKey;
            // RegistryView.Registry32 makes a 64-bit process read the same WOW6432Node key that a
            // 32-bit installer writes.
            if ((obreRexKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("Software\\pelvovo\\obreRex")) == null)
            {
                Log("HKEY_LOCAL_MACHINE\\Software\\pelvovo\\obreRex not found - Setup will be a first time installation.");
                FirstTimeInstall = true;

                InstallPath = "";
                CompanyName = ReadSystemCompanyName();
                CompanyNameSDK = MakeCompanySDKName(CompanyName);
                SSHTerminalBinary = "";
                WinSCPBinary = "";

                // Defaults keep the environment reference unexpanded; in this branch InstallPath
                // stays empty instead of being expanded.
                SDKToolsDir = "%PELVOVO-SDK%";
                SDKRootDir = "%PELVOVO-SDK%\\SDK";
                VSConnectionStore = "%APPDATA%\\pelvovo\\VisualStudioPackage";

                return;
            }

            // Company may be missing from an existing key, while CompanySDK falls back to a name
            // derived from it.
            CompanyName = (string)obreRexKey.GetValue("Company", null);
            CompanyNameSDK = (string)obreRexKey.GetValue("CompanySDK", null);
            if(string.IsNullOrEmpty(CompanyNameSDK))
            {
                CompanyNameSDK = MakeCompanySDKName(CompanyName);
            }

            SSHTerminalBinary = (string)obreRexKey.GetValue("SSHTerminalBinary", null);
            if (SSHTerminalBinary == null) SSHTerminalBinary = "";
            WinSCPBinary = (string)obreRexKey.GetValue("WinSCPBinary", null);
            if (WinSCPBinary == null) WinSCPBinary = "";

            SDKToolsDir = (string)obreRexKey.GetValue("SDKToolsDir", null);
            if(SDKToolsDir == null) SDKToolsDir = "%PELVOVO-SDK%";

            SDKRootDir = (string)obreRexKey.GetValue("SDKRootDir", null);
            if (SDKRootDir == null) SDKRootDir = "%PELVOVO-SDK%\\SDK";

            VSConnectionStore = (string)obreRexKey.GetValue("AppPlatformStore", null);
            if (VSConnectionStore == null) VSConnectionStore = "%APPDATA%\\pelvovo\\VisualStudioPackage";
            obreRexKey.Close();

            // If PELVOVO-SDK is not defined, the expansion leaves the text unchanged.
            // CheckInstalledItems compares against that literal text to detect this case.
            InstallPath = Environment.ExpandEnvironmentVariables(SDKToolsDir);
        }

        /// <summary>
        /// Removes spaces and replaces every other character that is not a letter or digit with an
        /// underscore; for example "Foo &amp; Bar GmbH." becomes "Foo_BarGmbH_".
        /// </summary>
        public string MakeCompanySDKName(string companyName)
        {
            string result = "";

            for (int i = 0; i < companyName.Length; i++)
            {
                if (companyName[i] == ' ') continue;
                // char.IsLetterOrDigit accepts Unicode letters, so accented characters are kept
                // rather than replaced.
                if (char.IsLetterOrDigit(companyName[i]) == false)
                {
                    result += "_";
                    continue;
                }

                result += companyName[i];
            }

            return result;
        }

        /// <summary>
        /// Reads the SDK environment variable of the current process; for an existing installation
        /// with no variable set, InstallPath is used instead.
        /// </summary>
        private void ReadEnvironment()
        {
            EnvVariable = Environment.GetEnvironmentVariable("PELVOVO-SDK");
            if (string.IsNullOrEmpty(EnvVariable) && !FirstTimeInstall)
            {
                Log("WARNING: InstallPath found in registry, but PELVOVO-SDK environment variable not set. Will be set to InstallPath value.");
                EnvVariable = InstallPath;
            }
        }

        /// <summary>
        /// For an existing installation, validates the install path and records which tools,
        /// libraries, compilers and SDK builds are present on disk; a first-time install leaves
        /// everything empty.
        /// </summary>
        private void CheckInstalledItems()
        {
            // installation check
            if (FirstTimeInstall == false)
            {
                // Compares against the literal unexpanded text that ReadRegistry leaves when the
                // variable is undefined.
                bool isDefault = InstallPath.Equals("%PELVOVO-SDK%");
                if (!Directory.Exists(InstallPath) || isDefault)
                {
                    if (isDefault)
                    {
                        Log("WARNING: It seems that there is an installation, but " + InstallPath + " can't be expanded - will initialize for first time install.");
                    }
                    else
                    {
                        Log("WARNING: InstallPath is set in registry, but Path (" + InstallPath + ") not found - will initialize for first time install.");
                    }
                    // Downgrades to a first-time install, so the installed lists stay empty and
                    // GetInstallSet later requests every product that depends on them.
                    FirstTimeInstall = true;
                    InstallPath = "";
                    EnvVariable = "";

                    // make sure we don't have something false here!
                    AppPlatformToolsInstalled = false;
                    AppPlatformLibsInstalled.Clear();
                    ARMCompilerInstalled.Clear();
                    x64CompilerInstalled.Clear();
                    SDKInstalled.Clear();
                }
                else
                {
                    // Needs the version lists from ReadJSON, because the folders probed below are
                    // derived from them.
                    SetPaths();

                    // A folder counts as installed only when it exists and contains at least one
                    // entry; the same rule applies to each library and compiler version below.
                    if (!Directory.Exists(AppPlatformBuildToolsDir))
                    {
                        Log("WARNING: Directory '" + AppPlatformBuildToolsDir + "' is missing.");
                        AppPlatformToolsInstalled = false;
                    }
                    else if (!Directory.EnumerateFileSystemEntries(AppPlatformBuildToolsDir).Any())
                    {
                        Log("WARNING: Directory '" + AppPlatformBuildToolsDir + "' exists, but is empty.");
                        AppPlatformToolsInstalled = false;
                    }
                    else
                    {
                        Log("Found App-Platform tools in '" + AppPlatformBuildToolsDir + "'.");
                        AppPlatformToolsInstalled = true;
                    }

                    // Each manifest version is probed separately, so several versions of a product
                    // can be recorded as installed.
                    foreach (var item in AppPlatformLibsPaths)
                    {
                        if (!Directory.Exists(item.Value))
                        {
                            Log("NOTE: Directory for App-Platform library v" + item.Key + " '" + item.Value + "' doesn't exist.");
                            continue;
                        }
                        else if (!Directory.EnumerateFileSystemEntries(item.Value).Any())
                        {
                            Log("NOTE: Directory for App-Platform library v" + item.Key + " '" + item.Value + "' exists, but is empty.");
                            continue;
                        }

                        Log("Found App-Platform library v" + item.Key + " in '" + item.Value + "'.");
                        AppPlatformLibsInstalled.Add(item.Key);
                    }
                    if (AppPlatformLibsInstalled.Count == 0)
                    {
                        Log("WARNING: No App-Platform libraries are installed.");
                    }

                    foreach (var item in ARMCompilerPaths)
                    {
                        if (!Directory.Exists(item.Value))
                        {
                            Log("NOTE: Directory for ARM compiler v" + item.Key + " '" + item.Value + "' doesn't exist.");
                            continue;
                        }
                        else if (!Directory.EnumerateFileSystemEntries(item.Value).Any())
                        {
                            Log("NOTE: Directory for ARM compiler v" + item.Key + " '" + item.Value + "' exists, but is empty.");
                            continue;
                        }

                        Log("Found ARM compiler v" + item.Key + " in '" + item.Value + "'.");
                        ARMCompilerInstalled.Add(item.Key);
                    }
                    if (ARMCompilerInstalled.Count == 0)
                    {
                        Log("WARNING: No ARM cmpiler installed.");
                    }

                    foreach (var item in x64CompilerPaths)
                    {
                        if (!Directory.Exists(item.Value))
                        {
                            Log("NOTE: Directory for x64 compiler v" + item.Key + " '" + item.Value + "' doesn't exist.");
                            continue;
                        }
                        else if (!Directory.EnumerateFileSystemEntries(item.Value).Any())
                        {
                            Log("NOTE: Directory for x64 compiler v" + item.Key + " '" + item.Value + "' exists, but is empty.");
                            continue;
                        }

                        Log("Found x64 compiler v" + item.Key + " in '" + item.Value + "'.");
                        x64CompilerInstalled.Add(item.Key);
                    }
                    if (x64CompilerInstalled.Count == 0)
                    {
                        Log("WARNING: No x64 cmpiler installed.");
                    }

                    // The SDK build is read from build.txt inside the single sdk\13r1 folder that
                    // all SDK versions share.
                    string sdkInfo = Path.Combine(Path.Combine(InstallPath, "sdk\\13r1"), "build.txt");
                    if (File.Exists(sdkInfo) == false)
                    {
                        Log("NOTE: No installed SDK version detected.");
                    }
                    else
                    {
                        StreamReader reader = new StreamReader(sdkInfo);
                        string build = reader.ReadLine();
                        reader.Close();

                        int number;
                        // A failed parse leaves number at 0, so non-numeric text and a literal 0
                        // are both rejected.
                        int.TryParse(build, out number);
                        if (number == 0)
                        {
                            Log("NOTE: Build version read isn't a valid integer.");
                        }
                        else
                        {
                            // Stores the original line, not the parsed number, so text such as
                            // "0042" is kept as written.
                            SDKInstalled.Add(build);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One Visual Studio instance found by vswhere, with the path of its executable folder and
        /// the decision whether the extension should be installed there.
        /// </summary>
        public class VSVersion
        {
            public string ProductName { get; set; } = "";
            public string Version { get; set; } = "";
            public string Path { get; set; } = "";
            public bool ExtensionInstalled { get; set; } = false;
            /// <summary>
            /// Starts true for every instance and is cleared only when an extension at least as new
            /// as the available one is found.
            /// </summary>
            public bool InstallExtension { get; set; } = false;
            public string ExtensionVersionInstalled { get; set; } = "";
            public string InstanceID { get; set; } = "";
        }

        /// <summary>
        /// Runs vswhere to list Visual Studio instances and, for each, looks for this package's
        /// extension among its extension folders. Failures to run or parse vswhere are logged and
        /// leave the list empty.
        /// </summary>
        private void CheckVSExtension()
        {
            Log("Looking for installed Visual Studio Extension");

            Array VSInstallations;

            // Find out if we have a VS2017 install and where
            try
            {
                // vswhere is expected at its fixed location under Program Files (x86). If it is
                // absent, starting it throws and the catch below logs the failure. ExecAsync reads
                // both pipes at once, so vswhere never blocks on a full one.
                var vswhere = FileManager.ExecAsync("C:\\Program Files (x86)\\Microsoft Visual Studio\\Installer\\vswhere.exe", "-all -prerelease -format json").GetAwaiter().GetResult();
                string result = vswhere.StdOut;
                string errors = vswhere.StdErr;

                if (string.IsNullOrEmpty(errors) == false)
                {
                    Log("Executing vswhere.exe returns an error: " + errors);
                    return;
                }

                // When the output contains no brace both indexes are -1 and therefore equal, which
                // is taken as no installation found.
                int startJSON = result.IndexOf('{');
                int endJSON = result.LastIndexOf('}');
                if (startJSON == endJSON)
                {
                    Log("Cannot find Visual Studio installation. Required version is Visual Studio 2017, v15.2 or newer.");
                    return;
                }

                JavaScriptSerializer ser = new JavaScriptSerializer();
                // Wrapping the array in an object lets the serializer return a dictionary whose
                // result entry holds the array of instances.
                result = "{ result: " + result + " }";
                VSInstallations = ((Dictionary<string, object>)ser.DeserializeObject(result))["result"] as Array;
            }
            catch(Exception e)
            {
                Log("Failed to execute vswhere - for Visual Studio integration Visual Studio 2017, v15.2 is the minumum version required." + e.Message);
                return;
            }

            foreach (Dictionary<string, object> dictEntry in VSInstallations)
            {
                // Instances lacking a version, display name or product path are skipped and not
                // recorded.
                if (dictEntry.ContainsKey("installationVersion") == false ||
                    dictEntry.ContainsKey("displayName") == false ||
                    dictEntry.ContainsKey("productPath") == false)
                {
                    continue;
                }

                VSVersion curVSVersion = new VSVersion();
                curVSVersion.ProductName = dictEntry["displayName"] as string;
                curVSVersion.Version = dictEntry["installationVersion"] as string;
                if (dictEntry.ContainsKey("instanceId")) curVSVersion.InstanceID = dictEntry["instanceId"] as string;
                Log("Visual-Studio found: " + curVSVersion.ProductName + ", " + curVSVersion.Version);

                // productPath points at the executable, so its folder is the base that Extensions
                // is looked up in.
                curVSVersion.Path = System.IO.Path.GetDirectoryName(dictEntry["productPath"] as string);
                curVSVersion.InstallExtension = true;

                // Check if we have an extension installed - find out if extension is the same or newer...
                string[] checkExtension = Directory.GetDirectories(Path.Combine(curVSVersion.Path, "Extensions"));
                // Only direct subfolders of Extensions are scanned, and the first one whose
                // manifest matches VSID decides the outcome.
                foreach(string dir in checkExtension)
                {
                    // Overwritten for each folder, so after a loop with no match it holds the null
                    // from the last folder.
                    curVSVersion.ExtensionVersionInstalled = GetExtensionVersion(dir);
                    if (string.IsNullOrEmpty(curVSVersion.ExtensionVersionInstalled) == false)
                    {
                        curVSVersion.ExtensionInstalled = true;
                        VSExtensionsInstalled = true;

                        // Exact text match first, so identical strings skip the numeric
                        // comparison.
                        if(curVSVersion.ExtensionVersionInstalled.Equals(VSExtensionVersionAvailable))
                        {
                            curVSVersion.InstallExtension = false;
                            break;
                        }

                        // Install when the available version compares greater. Example: installed
                        // 1.2.0 and available 1.3 returns 1.3, so the extension is installed;
                        // installed 1.0 and available 1.0.0 tie, the installed text is returned,
                        // and nothing is installed.
                        if(GetGreaterVersionString(curVSVersion.ExtensionVersionInstalled, VSExtensionVersionAvailable).Equals(VSExtensionVersionAvailable))
                        {
                            curVSVersion.InstallExtension = true;
                            break;
                        }

                        // Reached when the installed extension is newer than the available one, so
                        // it is left in place. In uninstall mode the available version is empty,
                        // so any found extension ends here.
                        curVSVersion.InstallExtension = false;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(curVSVersion.ExtensionVersionInstalled))
                {
                    Log("  --> No extension found for that version.");
                }
                else
                {
                    Log("  --> Found installed Extension verison " + curVSVersion.ExtensionVersionInstalled);
                }
                
                VSVersionsInstalled.Add(curVSVersion);
            }

            if (VSVersionsInstalled.Count == 0)
            {
                Log("No supported Visual Studio found. Required version is Visual Studio 2017, v15.2 or newer.");
            }
        }

        /// <summary>
        /// Returns the Version attribute of the manifest's Metadata/Identity element when its Id
        /// equals VSID, and null otherwise.
        /// </summary>
        private string GetExtensionVersion(string extensionPath)
        {
            string version = null;
            string manifestFile = Path.Combine(extensionPath, "extension.vsixmanifest");

            if (File.Exists(manifestFile))
            {
                XDocument xDoc = XDocument.Load(manifestFile);
                // Only the PackageManifest root form is read; other roots return null without
                // logging.
                if(xDoc.Root.Name.LocalName.Equals("PackageManifest"))
                {
                    try
                    {
                        string ns = "http://schemas.microsoft.com/developer/vsx-schema/2011";
                        // If Metadata is missing, the chained Element call throws a
                        // NullReferenceException, which the catch logs before null is returned.
                        XElement identity = xDoc.Root.Element(XName.Get("Metadata", ns)).Element(XName.Get("Identity", ns));
                        XAttribute id = identity == null ? null : identity.Attribute("Id");
                        if (id != null && id.Value.Equals(VSID) && identity.Attribute("Version") != null)
                        {
                            version = identity.Attribute("Version").Value;
                        }
                    }
                    catch(Exception e)
                    {
                        Log("Failed to parse manifest file " + manifestFile + ": " + (e.InnerException == null ? e.Message : e.InnerException.Message));
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Compares two dotted versions part by part as integers and returns whichever is greater
        /// as passed in; on a tie the first argument wins.
        /// </summary>
        private string GetGreaterVersionString(string lastValidOne, string newOne)
        {
            // An empty string splits into one empty part that parses as 0, so "" compared with
            // "2.3" returns "2.3"; this is how CheckVersions seeds its search from an empty start.
            List<string> lastValidOneVals = lastValidOne.Split('.').ToList();
            List<string> newOneVals = newOne.Split('.').ToList();

            // The shorter version is padded with "0" parts, so "1.2" and "1.2.0" tie.
            int diff = lastValidOneVals.Count - newOneVals.Count;
            if (diff > 0)
            {
                for (int i = 0; i < diff; i++)
                {
                    newOneVals.Add("0");
                }
            }
            else if (diff < 0)
            {
                diff *= (-1);
                for (int i = 0; i < diff; i++)
                {
                    lastValidOneVals.Add("0");
                }
            }

            for (int j = 0; j < lastValidOneVals.Count; j++)
            {
                int lastValid, newOneVal;
                // TryParse leaves 0 for non-numeric parts, so "1.beta" compares like "1.0".
                int.TryParse(lastValidOneVals[j], out lastValid);
                int.TryParse(newOneVals[j], out newOneVal);

                if (lastValid > newOneVal)
                {
                    return lastValidOne;
                }

                if (newOneVal > lastValid)
                {
                    return newOne;
                }
            }

            // Equal in every part, for example "1.0" against "1", so the first string is kept as
            // written.
            return lastValidOne;
        }

        /// <summary>
        /// Reduces each available and installed list to its newest version and writes a summary of
        /// both to the log.
        /// </summary>
        private void CheckVersions()
        {
            // Each loop starts from the property's current value, empty after construction, so
            // calling this twice keeps the larger of the old and new results.
            foreach (string str in AppPlatformLibVersions)
            {
                AppPlatformLibVersionAvailable = GetGreaterVersionString(AppPlatformLibVersionAvailable, str);
            }
            foreach (string str in ARMCompilerVersions)
            {
                ARMCompilerVersionAvailable = GetGreaterVersionString(ARMCompilerVersionAvailable, str);
            }
            foreach (string str in x64CompilerVersions)
            {
                x64CompilerVersionAvailable = GetGreaterVersionString(x64CompilerVersionAvailable, str);
            }
            foreach (string str in SDKVersions)
            {
                SDKVersionAvailable = GetGreaterVersionString(SDKVersionAvailable, str);
            }

            // Installed lists hold manifest keys or the raw build line, so the newest installed
            // value is always one of those strings.
            foreach (string str in AppPlatformLibsInstalled)
            {
                AppPlatformLibVersionInstalled = GetGreaterVersionString(AppPlatformLibVersionInstalled, str);
            }
            foreach (string str in ARMCompilerInstalled)
            {
                ARMCompilerVersionInstalled = GetGreaterVersionString(ARMCompilerVersionInstalled, str);
            }
            foreach (string str in x64CompilerInstalled)
            {
                x64CompilerVersionInstalled = GetGreaterVersionString(x64CompilerVersionInstalled, str);
            }
            foreach (string str in SDKInstalled)
            {
                SDKVersionInstalled = GetGreaterVersionString(SDKVersionInstalled, str);
            }

            Log("");
            Log("Newest available product version:");
            Log("    AppPlatformLibs : " + AppPlatformLibVersionAvailable);
            Log("    ARM Compiler    : " + ARMCompilerVersionAvailable);
            Log("    x64 Compiler    : " + x64CompilerVersionAvailable);
            Log("    SDK 13r1        : build " + SDKVersionAvailable);
            Log("    VS Extension    : " + VSExtensionVersionAvailable);
            Log("");

            string VSExtVersion = "";
            string VSInstallations = "";
            // The else branch only runs with at least one instance, so each string ends with ", "
            // and the Substring calls below can drop those two characters.
            if(VSVersionsInstalled.Count == 0)
            {
                VSExtVersion = "not installed";
                VSInstallations = "no supported Visual Studio installation found.";
            }
            else
            {
                foreach (var VSVer in VSVersionsInstalled)
                {
                    VSInstallations += VSVer.ProductName + " (v" + VSVer.Version + "), ";
                    if(VSVer.ExtensionInstalled)
                    {
                        VSExtVersion += VSVer.ExtensionVersionInstalled + " (VS v" + VSVer.Version + "), ";
                    }
                    else
                    {
                        VSExtVersion += "Not installed (VS v." + VSVer.Version + "), ";
                    }
                }

                VSExtVersion = VSExtVersion.Substring(0, VSExtVersion.Length - 2);
                VSInstallations = VSInstallations.Substring(0, VSInstallations.Length - 2);
            }

            Log("Installed product version:");
            Log("    AppPlatformLibs : " + (string.IsNullOrEmpty(AppPlatformLibVersionInstalled) ? "not installed" : AppPlatformLibVersionInstalled));
            Log("    ARM Compiler    : " + (string.IsNullOrEmpty(ARMCompilerVersionInstalled) ? "not installed" : ARMCompilerVersionInstalled));
            Log("    x64 Compiler    : " + (string.IsNullOrEmpty(x64CompilerVersionInstalled) ? "not installed" : x64CompilerVersionInstalled));
            Log("    SDK 13r1        : " + (string.IsNullOrEmpty(SDKVersionInstalled) ? "not installed" : "build " + SDKVersionInstalled));
            Log("    VS Extension    : " + VSExtVersion);
            Log("    Build tools     : " + (AppPlatformToolsInstalled ? "installed" : "not installed"));
            Log("    Visual Studio   : " + VSInstallations);
            Log("");
        }

        /// <summary>
        /// Reads the Windows registered organization and falls back to "Company" when it is missing
        /// or empty.
        /// </summary>
        private string ReadSystemCompanyName()
        {
            string sysCompanyName = null;
            string path = "Software\\Microsoft\\Windows NT\\CurrentVersion";

            // Uses the native view on a 64-bit system so the value is found even from a 32-bit
            // process.
            RegistryView regView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            RegistryKey propKey;
            if ((propKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView).OpenSubKey(path)) != null)
            {
                sysCompanyName = (string)propKey.GetValue("RegisteredOrganization", null);
                propKey.Close();
            }

            return string.IsNullOrEmpty(sysCompanyName) == false ? sysCompanyName : "Company";
        }
#endregion

        /// <summary>
        /// True when any process named devenv is running in this session or another.
        /// </summary>
        public bool VSRunning()
        {
            Process[] devenvProcesses = Process.GetProcessesByName("devenv");
            return devenvProcesses.Length != 0;
        }

        /// <summary>
        /// Derives the install folder of every manifest version from InstallPath. Indexer
        /// assignment replaces existing keys, so calling it again after InstallPath changes updates
        /// those entries instead of throwing.
        /// </summary>
        public void SetPaths()
        {
            AppPlatformBuildToolsDir = Path.Combine(InstallPath, "app-platform-buildtls");

            foreach (string item in AppPlatformLibVersions)
            {
                AppPlatformLibsPaths[item] = Path.Combine(InstallPath, "app-platform-libs" + @"\" + item);
            }
            foreach (string item in ARMCompilerVersions)
            {
                // Example: InstallPath D:\sdk and ARM version 7.3 give D:\sdk\arm-7.3-linux-gnu.
                ARMCompilerPaths[item] = Path.Combine(InstallPath, "arm-" + item + "-linux-gnu");
            }
            foreach (string item in x64CompilerVersions)
            {
                x64CompilerPaths[item] = Path.Combine(InstallPath, "x86_64-" + item + "-linux-gnu");
            }
            foreach (string item in SDKVersions)
            {
                // Every SDK version maps to the same folder, matching the single build.txt that
                // CheckInstalledItems reads.
                SDKPaths[item] = Path.Combine(InstallPath, "sdk\\13r1");
            }
        }

        /// <summary>
        /// Builds the install decision once from the values set by Init and caches it, so later
        /// changes to the detected state are not reflected.
        /// </summary>
        public InstallSet GetInstallSet()
        {
            if (curInstallSet == null)
            {
                curInstallSet = new InstallSet();
                curInstallSet.BuildTools = AppPlatformToolsInstalled == false;
                // Libraries and compilers only compare for equality, so an installed version that
                // differs from the available one in either direction is flagged for install.
                curInstallSet.AppPlatformLibs = (string.IsNullOrEmpty(AppPlatformLibVersionInstalled)) || AppPlatformLibVersionInstalled.Equals(AppPlatformLibVersionAvailable) == false;
                curInstallSet.ARMCompiler = (string.IsNullOrEmpty(ARMCompilerVersionInstalled)) || ARMCompilerVersionInstalled.Equals(ARMCompilerVersionAvailable) == false;
                curInstallSet.x64Compiler = (string.IsNullOrEmpty(x64CompilerVersionInstalled)) || x64CompilerVersionInstalled.Equals(x64CompilerVersionAvailable) == false;
                // SDK builds are compared with int.Parse, which throws when either string is not
                // an integer; an installed build newer than the available one is not flagged.
                curInstallSet.SDK = string.IsNullOrEmpty(SDKVersionInstalled) || int.Parse(SDKVersionAvailable) > int.Parse(SDKVersionInstalled);
                // The extension is wanted when at least one Visual Studio instance still has
                // InstallExtension set.
                curInstallSet.VSExtension = false;
                foreach (var item in VSVersionsInstalled)
                {
                    if (item.InstallExtension == true)
                    {
                        curInstallSet.VSExtension = true;
                        break;
                    }
                }

                curInstallSet.NeedInstallCompiler = curInstallSet.ARMCompiler || curInstallSet.x64Compiler;
                // NothingToInstall and NeedInstallAll are both false when some but not all
                // products are flagged.
                curInstallSet.NothingToInstall = curInstallSet.BuildTools == false && curInstallSet.AppPlatformLibs == false && curInstallSet.ARMCompiler == false && curInstallSet.x64Compiler == false && curInstallSet.SDK == false && curInstallSet.VSExtension == false;
                curInstallSet.NeedInstallAll = curInstallSet.BuildTools == true && curInstallSet.AppPlatformLibs == true && curInstallSet.ARMCompiler == true && curInstallSet.x64Compiler == true &&curInstallSet.SDK == true && curInstallSet.VSExtension == true;
            }
            return curInstallSet;
        }

        /// <summary>
        /// Passes this object and the current handler lists to a new engine.
        /// </summary>
        public InstallEngine CreateInstallEngine(InstallSet installSet)
        {
            // Inside the class each event name yields its current delegate, which may be null, and
            // delegates are immutable, so handlers must be subscribed before this call to reach
            // the engine.
            return new InstallEngine(this, installSet, OnSetupStart, OnSetupProgress, OnSetupDone, OnUninstallStep);
        }

        #region OS-Check
        /// <summary>
        /// Builds a readable Windows name and sets WindowsVersionMatch; Windows 7 SP1 and later
        /// pass.
        /// </summary>
        private void CheckWindowsVersion()
        {
            OperatingSystem winVersion = Environment.OSVersion;

            // A non-NT platform keeps WindowsVersionMatch false and returns without logging.
            if (winVersion.Platform != PlatformID.Win32NT)
            {
                WindowsVersionStr = Environment.OSVersion.VersionString;
                return;
            }

            WindowsVersionMatch = true;
            // WindowsVersionMatch starts true, so a major version not listed below passes with
            // only the raw version string appended.
            switch (winVersion.Version.Major)
            {
                case 3:
                    WindowsVersionStr = "Windows NT 3.51";
                    WindowsVersionMatch = false;
                    break;
                case 4:
                    WindowsVersionStr = "Windows NT 4";
                    WindowsVersionMatch = false;
                    break;
                case 5:
                    WindowsVersionStr = winVersion.Version.Minor == 0 ? "Windows 2000" : "Windows XP";
                    WindowsVersionMatch = false;
                    break;
                case 6:
                    if (winVersion.Version.Minor == 0)
                    {
                        WindowsVersionStr = "Windows Vista";
                        WindowsVersionMatch = false;
                    }
                    else if (winVersion.Version.Minor == 1)
                    {
                        WindowsVersionStr = "Windows 7";
                        // Windows 7 is accepted only at build 7601, the build that the code labels
                        // SP1.
                        if (winVersion.Version.Build == 7601)
                        {
                            WindowsVersionStr += " SP1";
                        }
                        else
                        {
                            WindowsVersionMatch = false;
                        }
                    }
                    else if (winVersion.Version.Minor == 2)
                    {
                        WindowsVersionStr = "Windows 8";
                    }
                    else
                    {
                        WindowsVersionStr = "Windows 8.1";
                    }
                    break;
                // Every Windows 10 build passes, and the build number is included in the name.
                case 10:
                    WindowsVersionStr = string.Format("Windows 10 (Build {0})", winVersion.Version.Build);
                    break;
            }

            WindowsVersionStr += " (" + winVersion.VersionString + ")";
            Log("Windows version found: " + WindowsVersionStr);
            if (WindowsVersionMatch == false)
            {
                Log("Windows version error - please upgrade to Windows 7 SP1 or newer.");
            }
        }

        /// <summary>
        /// Reads the .NET Framework 4 release number from the registry, labels it, and sets
        /// DotNETVersionMatch for 4.6 or later.
        /// </summary>
        private void CheckDotNETVersion()
        {
            // A missing key leaves DotNETVersionMatch false and the label null, which logs the
            // older-than-4.5 message.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                string dotNETString = null;
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    DotNETVersionMatch = true;

                    // The Release value is a DWORD, which the registry returns boxed as an int.
                    int releaseKey = (int)ndpKey.GetValue("Release");
                    // Thresholds are checked from highest down, so the first one met picks the
                    // label; for example 394802 is labeled 4.6.2.
                    if (releaseKey >= 461808)
                        dotNETString = "4.7.2 or later";
                    else if (releaseKey >= 461308)
                        dotNETString = "4.7.1";
                    else if (releaseKey >= 460798)
                        dotNETString = "4.7";
                    else if (releaseKey >= 394802)
                        dotNETString = "4.6.2";
                    else if (releaseKey >= 394254)
                        dotNETString = "4.6.1";
                    else if (releaseKey >= 393295)
                        dotNETString = "4.6";
                    else
                    {
                        // Anything below the 4.6 threshold fails, but 4.5.x still gets a label so
                        // the log can name it.
                        DotNETVersionMatch = false;

                        if (releaseKey >= 379893)
                            dotNETString = "4.5.2";
                        else if (releaseKey >= 378675)
                            dotNETString = "4.5.1";
                        else if (releaseKey >= 378389)
                            dotNETString = "4.5";
                    }
                }

                if (dotNETString == null)
                {
                    Log("Found .NET version: unsupported - reported version is older than 4.5. Please install .NET 4.6 or newer.");
                }
                else if (DotNETVersionMatch == false)
                {
                    Log("Found .NET version: " + dotNETString + " - unsupported, please install .NET 4.6 or newer.");
                }
                else
                {
                    Log("Found .NET Version: " + dotNETString);
                }
            }
        }
        #endregion

        /// <summary>
        /// Called by the engine with the items it is about to process.
        /// </summary>
        public delegate void SetupStart(List<InstallEngine.InstallItem> installItems);
        /// <summary>
        /// Reports the item, the current InstallAction and a progress value with the file being
        /// handled.
        /// </summary>
        public delegate void SetupProgress(InstallEngine.InstallItem item, InstallAction action, int progress, string fileName);

        public delegate void SetupDone();

        /// <summary>
        /// Reports the name of the current uninstall step with a progress value.
        /// </summary>
        public delegate void UninstallStep(string curName, int progress);

        /// <summary>
        /// These four events are not raised in this class; CreateInstallEngine hands their current
        /// handlers to the engine, which reports through them.
        /// </summary>
        public event SetupStart OnSetupStart;
        public event SetupProgress OnSetupProgress;
        public event SetupDone OnSetupDone;
        public event UninstallStep OnUninstallStep;

    }
}
