/*
 * Unit tests for InstallerCore's argument parsing, configuration reading and installed-state
 * checks. Through Core.Run they call its non-public Init steps one at a time, by name. A test can
 * therefore seed the registry or folders between steps, or stop after any step. Tests that write
 * the shared registry key delete it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace belroMex.Tests
{
    public class InstallerCoreTests
    {
        /// <summary>
        /// The expected "Unix" in WindowsVersionStr is what the OS version string reports on a
        /// non-Windows host. Init therefore stops at the Windows check and leaves Initialized
        /// false.
        /// </summary>
        [Fact]
        public void Init_StopsAtTheWindowsCheckOnThisMachine()
        {
            var core = new InstallerCore();
            core.Init();
            Assert.False(core.Initialized);
            Assert.False(core.WindowsVersionMatch);
            Assert.Contains("Unix", core.WindowsVersionStr);
        }

        [Fact]
        public void ParseArgs_ReadsBothFormsAndKeepsTheValue()
        {
            var core = new InstallerCore();
            Assert.True(core.ParseArgs(new[] { "/webPath='file:///tmp/a=b'", "--uninstall", "/installerpid=42" }));
            Assert.Equal("file:///tmp/a=b", core.InstallerWebPath);
            Assert.True(core.UninstallMode);
            Assert.Equal(42, core.CallingInstallerEXE);

            // Option names match regardless of case. A non-numeric installerpid still returns true
            // and leaves the earlier 42 in place.
            Assert.True(core.ParseArgs(new[] { "--WEBPATH=\"/srv/Pkgs\"", "--installerpid=abc" }));
            Assert.Equal("/srv/Pkgs", core.InstallerWebPath);
            Assert.Equal(42, core.CallingInstallerEXE);
        }

        [Theory]
        [InlineData("--x")]
        [InlineData("/foo")]
        public void ParseArgs_ShowsTheUsageAndStopsAtAnUnknownArgument(string arg)
        {
            var core = new InstallerCore();
            var boxes = new List<string>();
            // An unknown argument shows exactly one usage box and makes ParseArgs return false.
            // The "/uninstall" after it is never applied, so parsing stops at the first unknown
            // argument.
            Assert.False(Core.CloseBoxes(() => core.ParseArgs(new[] { arg, "/uninstall" }), form => boxes.Add(form.Text)));
            Assert.Equal(new[] { "pelvovo SDK Setup" }, boxes);
            Assert.False(core.UninstallMode);
        }

        /// <summary>
        /// Each row satisfies the checks before it and fails the next one. The order is: product
        /// name, then version, then a non-empty products object, then each required list, where an
        /// empty x64 list also fails. The last row is truncated JSON. The caller only sees the
        /// generic message, and the specific reason goes to the log.
        /// </summary>
        [Theory]
        [InlineData("{\"product\":\"other\"}", "property 'product'")]
        [InlineData("{\"product\":\"belroMex\"}", "property 'version'")]
        [InlineData("{\"product\":\"belroMex\",\"version\":\"1\",\"products\":{}}", "property 'products'")]
        [InlineData("{\"product\":\"belroMex\",\"version\":\"1\",\"products\":{\"arm-compiler\":[\"7\"]}}", "property 'app-platform-libs'")]
        [InlineData("{\"product\":\"belroMex\",\"version\":\"1\",\"products\":{\"app-platform-libs\":[\"8\"]}}", "property 'arm-compiler'")]
        [InlineData("{\"product\":\"belroMex\",\"version\":\"1\",\"products\":{\"app-platform-libs\":[\"8\"],\"arm-compiler\":[\"7\"],\"x64-compiler\":[]}}", "property 'x64-compiler'")]
        [InlineData("{\"product\":\"belroMex\",\"version\":\"1\",\"products\":{\"app-platform-libs\":[\"8\"],\"arm-compiler\":[\"7\"],\"x64-compiler\":[\"7\"]}}", "property 'sdk-13r1'")]
        [InlineData("{\"product\":\"belroMex\",\"version\":\"1\",\"products\":{\"app-platform-libs\":[\"8\"],\"arm-compiler\":[\"7\"],\"x64-compiler\":[\"7\"],\"sdk-13r1\":[\"1\"]}}", "property 'VSExtension'")]
        [InlineData("{\"product\":", "Parsing belroMex.json failed")]
        public void ReadJSON_EndsEachFaultInTheOneGenericError(string json, string reason)
        {
            string web = TestDirs.New();
            File.WriteAllText(Path.Combine(web, "belroMex.json"), json);
            var core = new InstallerCore() { InstallerWebPath = TestDirs.Uri(web) };
            var e = Assert.Throws<Exception>(() => Core.Run(core, "ReadJSON"));
            Assert.Equal("Error while downloading or parsing configuration, please see the log for details", e.Message);
            Assert.Contains(reason, Core.Log(core));
        }

        [Fact]
        public void CheckVersions_TakesTheGreatestAndTheInstallSetFollows()
        {
            string web = TestDirs.New();
            // The libs list becomes 7,10,8 and the ARM list becomes 7.2.0,7.10.1,7.9. The expected
            // picks are 10 and 7.10.1, so versions are compared part by part as numbers. A string
            // comparison would give 8 and 7.9.
            File.WriteAllText(Path.Combine(web, "belroMex.json"), Core.ProductList().Replace("[\"7\",\"8\"]", "[\"7\",\"10\",\"8\"]").Replace("[\"7.2.0\"],\"x64", "[\"7.2.0\",\"7.10.1\",\"7.9\"],\"x64"));
            var core = Core.New(web);
            Assert.Equal("10", core.AppPlatformLibVersionAvailable);
            Assert.Equal("7.10.1", core.ARMCompilerVersionAvailable);
            Assert.Equal("132628", core.SDKVersionAvailable);
            // No Visual Studio installation is found, so the extension stays out of the install
            // set below.
            Assert.Contains("Visual Studio   : no supported Visual Studio installation found.", Core.Log(core));

            var set = core.GetInstallSet();
            Assert.True(set.BuildTools && set.AppPlatformLibs && set.ARMCompiler && set.x64Compiler && set.SDK && set.NeedInstallCompiler);
            Assert.False(set.VSExtension || set.NeedInstallAll || set.NothingToInstall);
        }

        /// <summary>
        /// The offered SDK is build 132700, but its folder's build.txt says 132628, so the
        /// installed SDK is older and set.SDK is true. The trailing newline in build.txt is
        /// tolerated.
        /// </summary>
        [Fact]
        public void CheckInstalledItems_CountsFilledFoldersAndANewerSDKBuildIsAnUpdate()
        {
            string web = TestDirs.New(), path = TestDirs.New();
            File.WriteAllText(Path.Combine(web, "belroMex.json"), Core.ProductList("132700"));
            try
            {
                using (var key = Core.Key(true)) { key.SetValue("Company", "Foo & Co."); key.SetValue("SDKToolsDir", path); }
                var core = Core.New(web, "ReadRegistry", "ReadJSON");
                // "Foo & Co." yields "Foo_Co_", so each run of other characters collapses to one
                // underscore.
                Assert.Equal("Foo_Co_", core.CompanyNameSDK);
                // SetPaths fills the path dictionaries that the folders below are created from.
                core.SetPaths();
                foreach (string dir in new[] { core.AppPlatformBuildToolsDir, core.AppPlatformLibsPaths["8"], core.ARMCompilerPaths["7.2.0"], core.x64CompilerPaths["7.2.0"] })
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "f"), "f");
                }
                // The libs 7 folder is left empty and is not counted as installed, so only "8" is
                // reported.
                Directory.CreateDirectory(core.AppPlatformLibsPaths["7"]);
                Directory.CreateDirectory(core.SDKPaths["132700"]);
                File.WriteAllText(Path.Combine(core.SDKPaths["132700"], "build.txt"), "132628\n");
                Core.Run(core, "ReadEnvironment", "CheckInstalledItems", "CheckVSExtension", "CheckVersions");

                Assert.Equal(path, core.EnvVariable);
                Assert.True(core.AppPlatformToolsInstalled);
                Assert.Equal(new[] { "8" }, core.AppPlatformLibsInstalled);
                Assert.Equal("132628", core.SDKVersionInstalled);
                var set = core.GetInstallSet();
                Assert.True(set.SDK);
                Assert.False(set.BuildTools || set.AppPlatformLibs || set.ARMCompiler || set.x64Compiler || set.NothingToInstall);

                // A non-integer build.txt leaves SDKInstalled empty and logs the parse failure.
                File.WriteAllText(Path.Combine(core.SDKPaths["132700"], "build.txt"), "abc");
                var next = Core.New(web);
                Assert.Empty(next.SDKInstalled);
                Assert.Contains("Build version read isn't a valid integer", Core.Log(next));
            }
            finally
            {
                Core.DeleteKey();
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// SDKToolsDir either names a folder that does not exist, or holds %PELVOVO-SDK% while the
        /// variable is unset. In both cases the install cannot be confirmed, so the core falls back
        /// to a first install with an empty InstallPath and plans the SDK.
        /// </summary>
        [Theory]
        [InlineData("missing")]
        [InlineData("%PELVOVO-SDK%")]
        public void CheckInstalledItems_TurnsAnUnconfirmedInstallIntoAFirstInstall(string toolsDir)
        {
            string web = TestDirs.New();
            File.WriteAllText(Path.Combine(web, "belroMex.json"), Core.ProductList());
            try
            {
                using (var key = Core.Key(true)) { key.SetValue("Company", "Foo"); key.SetValue("SDKToolsDir", toolsDir == "missing" ? Path.Combine(web, toolsDir) : toolsDir); }
                var core = Core.New(web);
                Assert.True(core.FirstTimeInstall);
                Assert.Equal("", core.InstallPath);
                Assert.True(core.GetInstallSet().SDK);
            }
            finally
            {
                Core.DeleteKey();
            }
        }
    }
}
