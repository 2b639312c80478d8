/*
 * Tests that run InstallerCore's install engine end to end against a package folder served over
 * local HTTP. MakeWebDir builds that folder, holding a product list, one zip per part and a vsix.
 * Each test configures a core and runs CreateInstallEngine(GetInstallSet()).RunAsync. It then
 * checks the unpacked folders, the registry key, the logs and the order of progress events. The
 * registry key and the PELVOVO-SDK variable are machine-wide, so the tests clear them in finally
 * blocks; otherwise a later test would not start from a first-time install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace belroMex.Tests
{
    public class InstallEngineTests
    {
        /// <summary>
        /// Every version in the file names matches one in ProductList: libs 8, compilers 7.2.0, SDK
        /// build 132628 and extension 13.0.2628.0. Libs 7 is listed but has no zip, because the
        /// install set only takes the greatest version.
        /// </summary>
        static string MakeWebDir()
        {
            string web = TestDirs.New();
            File.WriteAllText(Path.Combine(web, "belroMex.json"), Core.ProductList());
            // The pairs are name and content, so "doc/" with empty content becomes a folder entry;
            // a later assertion checks that it unpacks as a directory.
            TestDirs.Zip(Path.Combine(web, "pelvovo.build-tools.1.0.zip"), "bin/make", "make", "doc/", "");
            TestDirs.Zip(Path.Combine(web, "pelvovo.app-platform-libs.8.zip"), "lib/libapp.a", new string('x', 100000));
            TestDirs.Zip(Path.Combine(web, "pelvovo.gcc.arm.7.2.0.zip"), "bin/gcc", "arm");
            TestDirs.Zip(Path.Combine(web, "pelvovo.gcc.x86_64.7.2.0.zip"), "bin/gcc", "x64");
            TestDirs.Zip(Path.Combine(web, "pelvovo.sdk.13r1.132628.zip"), "build.txt", "132628");
            File.WriteAllText(Path.Combine(web, "obreRex.13.0.2628.0.vsix"), "vsix");
            return web;
        }

        [Fact]
        public async Task Install_UnpacksEachPartAndTheNextRunFindsThem()
        {
            string web = MakeWebDir();
            string path = Path.Combine(TestDirs.New(), "sdk");
            try
            {
                using (var server = new WebServer(web))
                {
                    var core = Core.New(web);
                    Assert.True(core.FirstTimeInstall);
                    core.InstallerWebPath = server.Uri;
                    core.InstallPath = path;
                    // This is one Visual Studio instance with InstallExtension set, pointing at
                    // the stubs folder that holds vsixinstaller.exe. Its InstanceID is expected in
                    // the vsix log followed by a space.
                    core.VSVersionsInstalled.Add(new InstallerCore.VSVersion() { ProductName = "VS", Version = "15.9", Path = TestDirs.Stubs, InstallExtension = true, InstanceID = "a1b2c3" });
                    var events = new List<string>();
                    core.OnSetupStart += items => events.Add("start " + items.Count);
                    core.OnSetupProgress += (item, action, progress, fileName) => events.Add(action + " " + item.Product + " " + progress);
                    core.OnSetupDone += () => events.Add("done");

                    await core.CreateInstallEngine(core.GetInstallSet()).RunAsync();

                    Assert.Equal("make", File.ReadAllText(Path.Combine(core.AppPlatformBuildToolsDir, "bin", "make")));
                    Assert.True(Directory.Exists(Path.Combine(core.AppPlatformBuildToolsDir, "doc")));
                    Assert.True(File.Exists(Path.Combine(core.AppPlatformLibsPaths["8"], "lib", "libapp.a")));
                    Assert.Equal("arm", File.ReadAllText(Path.Combine(core.ARMCompilerPaths["7.2.0"], "bin", "gcc")));
                    Assert.Equal("x64", File.ReadAllText(Path.Combine(core.x64CompilerPaths["7.2.0"], "bin", "gcc")));
                    Assert.Contains("obreRex.13.0.2628.0.vsix", File.ReadAllText(core.LogFile + ".vsix.log"));
                    Assert.Contains("/instanceids:a1b2c3 ", File.ReadAllText(core.LogFile + ".vsix.log"));

                    // OnSetupStart reports the item count first, and here the install set holds 6
                    // items.
                    Assert.Equal("start 6", events[0]);
                    Assert.Equal("done", events[events.Count - 1]);
                    // IndexOf returns -1 for a missing event, so the strict chain starting at 0 <
                    // start fails both for a missing event and for one out of order. On failure
                    // the message lists every event.
                    int start = events.IndexOf("StartingNextAction BuildTools 0"), download = events.IndexOf("Downloading BuildTools 0");
                    int unzip = events.IndexOf("Decompressing BuildTools 100"), env = events.IndexOf("SettingEnvironment Installer 100");
                    Assert.True(0 < start && start < download && download < unzip && unzip < env, string.Join("\n", events));
                    Assert.Contains("Downloading AppPlatformLibs 100", events);
                    // This checks that decompression reports a value between 0 and 100, not only
                    // its end points.
                    Assert.Contains("Decompressing BuildTools 50", events);

                    // The paths are stored with %PELVOVO-SDK% left unexpanded, so the key stays
                    // valid if the variable's value moves.
                    using (var key = Core.Key())
                    {
                        Assert.Equal("%PELVOVO-SDK%", key.GetValue("SDKToolsDir"));
                        Assert.Equal("%PELVOVO-SDK%\\SDK", key.GetValue("SDKRootDir"));
                        Assert.Equal(core.CompanyName, key.GetValue("Company"));
                        Assert.Equal("%APPDATA%\\pelvovo\\VisualStudioPackage", key.GetValue("AppPlatformStore"));
                    }
                }

                // The second core locates the install through this variable, so it is set
                // explicitly before Core.New.
                Environment.SetEnvironmentVariable("PELVOVO-SDK", path);
                var next = Core.New(web);
                Assert.False(next.FirstTimeInstall);
                Assert.Equal(path, next.InstallPath);
                Assert.Equal(new[] { "8" }, next.AppPlatformLibsInstalled);
                Assert.Equal("7.2.0", next.ARMCompilerVersionInstalled);
                Assert.Equal("7.2.0", next.x64CompilerVersionInstalled);
                Assert.Equal("132628", next.SDKVersionInstalled);
                // Every part is now at the greatest offered version, so a second run has nothing
                // to do.
                Assert.True(next.GetInstallSet().NothingToInstall);
            }
            finally
            {
                Core.DeleteKey();
                Environment.SetEnvironmentVariable("PELVOVO-SDK", null);
            }
        }

        /// <summary>
        /// The ARM zip is replaced by plain text, so unpacking it fails partway through the run.
        /// The test expects the engine to undo what it had already unpacked. It also expects the
        /// install root itself to survive, no registry key to be written and "rolling back" to
        /// appear in the log.
        /// </summary>
        [Fact]
        public async Task BrokenArchive_RollsBackWhatThisRunUnpacked()
        {
            string web = MakeWebDir();
            File.WriteAllText(Path.Combine(web, "pelvovo.gcc.arm.7.2.0.zip"), "not a zip");
            var core = Core.New(web);
            core.InstallPath = Path.Combine(TestDirs.New(), "sdk");
            var rollback = new List<int>();
            core.OnSetupProgress += (item, action, progress, fileName) => { if (action == InstallerCore.InstallAction.Rollback) rollback.Add(progress); };

            // ThrowsAnyAsync also accepts derived exception types, because the failure comes from
            // the zip reader.
            await Assert.ThrowsAnyAsync<Exception>(() => core.CreateInstallEngine(core.GetInstallSet()).RunAsync());

            Assert.True(Directory.Exists(core.InstallPath));
            Assert.False(Directory.Exists(core.AppPlatformBuildToolsDir));
            Assert.False(Directory.Exists(core.AppPlatformLibsPaths["8"]));
            Assert.False(Directory.Exists(core.ARMCompilerPaths["7.2.0"]));
            Assert.Contains(100, rollback);
            // Core.Key opens without creating the key, and RegistryKey.OpenSubKey returns null
            // when the key does not exist.
            Assert.Null(Core.Key());
            Assert.Contains("rolling back", Core.Log(core));
        }

        /// <summary>
        /// A read-only file is put in the install folder, so removing it requires clearing the
        /// attribute first.
        /// </summary>
        [Fact]
        public async Task Uninstall_RemovesTheFolderTheKeyAndTheExtension()
        {
            string path = Path.Combine(TestDirs.New(), "sdk");
            Directory.CreateDirectory(Path.Combine(path, "bin"));
            File.WriteAllText(Path.Combine(path, "bin", "gcc"), "gcc");
            File.SetAttributes(Path.Combine(path, "bin", "gcc"), FileAttributes.ReadOnly);
            try
            {
                using (var key = Core.Key(true)) { key.SetValue("Company", "Foo"); key.SetValue("SDKToolsDir", path); }
                var core = new InstallerCore() { UninstallMode = true, InstallerWebPath = TestDirs.Uri(path) };
                // Only the registry and extension steps run, so the install path comes from
                // SDKToolsDir. The VS entry is added afterwards, marked ExtensionInstalled, so the
                // engine has an extension to remove.
                Core.Run(core, "ReadRegistry", "CheckVSExtension");
                core.VSVersionsInstalled.Add(new InstallerCore.VSVersion() { ProductName = "VS", Path = TestDirs.Stubs, ExtensionInstalled = true, InstanceID = "d4e5f6" });
                var steps = new List<string>();
                core.OnUninstallStep += (name, progress) => steps.Add(name + " " + progress);

                await core.CreateInstallEngine(core.GetInstallSet()).RunAsync();

                Assert.False(Directory.Exists(path));
                Assert.Null(Core.Key());
                // The first uninstall step is the extension removal, reported under the VS product
                // name at 0.
                Assert.Equal("VS 0", steps[0]);
                Assert.Contains(path + " 100", steps);
                Assert.Contains("/uninstall:" + InstallerCore.VSID, File.ReadAllText(core.LogFile + ".vsix.log"));
                Assert.Contains("/instanceids:d4e5f6", File.ReadAllText(core.LogFile + ".vsix.log"));
            }
            finally
            {
                Core.DeleteKey();
            }
        }
    }
}
