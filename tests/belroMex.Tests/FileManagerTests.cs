/*
 * xUnit tests for obreRex.FileManager, run against fresh temp folders and, where downloads are
 * involved, a local WebServer serving a folder. The New helper gives each test separate install
 * and local folders, and an unreachable web path unless one is passed. The tests check Init and
 * Close, and reading, downloading, writing, unzipping, copying and removing files with their
 * progress values and LastResult. They also check icon writing, offline file lookup, read-only
 * flag removal, and the VSIX installer's command lines and error messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using calneRen;
using obreRex;
using Xunit;

namespace belroMex.Tests
{
    public class FileManagerTests
    {
        static FileManager New(string webDir = null)
        {
            // InstallDir and LocalDir are distinct new folders, so tests can tell which one a call
            // used.
            var fm = new FileManager() { InstallDir = TestDirs.New() };
            fm.Init(webDir == null ? "file:///nowhere/" : webDir, TestDirs.New(), null);
            return fm;
        }

        [Fact]
        public void Init_TakesATempLocalDirThatCloseRemovesAndKeepsAGivenOne()
        {
            var temp = new FileManager();
            string tempDir = Path.Combine(TestDirs.New(), "tmp");
            temp.Init("http://127.0.0.1:1/sdk/", null, tempDir);
            // Init drops the trailing slash from the web path and creates the given temp folder
            // when no local folder is passed; Close deletes it.
            Assert.Equal("http://127.0.0.1:1/sdk", temp.DownloadURI);
            Assert.True(Directory.Exists(tempDir));
            temp.Close();
            Assert.False(Directory.Exists(tempDir));

            var given = New();
            given.Close();
            // A folder passed in as LocalDir survives Close.
            Assert.True(Directory.Exists(given.LocalDir));
        }

        [Fact]
        public async Task ReadFileContentAsync_ReadsLocalOrDownloadsIntoLocalDir()
        {
            string web = TestDirs.New();
            File.WriteAllText(Path.Combine(web, "remote.txt"), "remote");
            File.WriteAllText(Path.Combine(web, "direct.txt"), "direct");
            using (var server = new WebServer(web))
            {
                var fm = New(server.Uri);
                File.WriteAllText(Path.Combine(fm.LocalDir, "local.txt"), "local");
                // A file present in LocalDir is read from there, and LastResult is READ.
                Assert.Equal("local", Encoding.UTF8.GetString(await fm.ReadFileContentAsync("local.txt")));
                Assert.Equal(FileManager.FileOperationResult.READ, fm.LastResult);

                Assert.Equal("remote", Encoding.UTF8.GetString(await fm.ReadFileContentAsync("remote.txt")));
                // A missing file is downloaded and kept in LocalDir.
                Assert.True(File.Exists(Path.Combine(fm.LocalDir, "remote.txt")));

                // With true as the second argument the content is fetched but not saved, and
                // LastResult is DOWNLOADED.
                Assert.Equal("direct", Encoding.UTF8.GetString(await fm.ReadFileContentAsync("direct.txt", true)));
                Assert.False(File.Exists(Path.Combine(fm.LocalDir, "direct.txt")));
                Assert.Equal(FileManager.FileOperationResult.DOWNLOADED, fm.LastResult);
            }
        }

        [Fact]
        public async Task ReadFileContentAsync_RefusesMissingAndEmptyFiles()
        {
            var fm = New();
            fm.AutoDownloadFiles = false;
            // With downloading off, a missing file throws and sets NOT_FOUND; an empty file throws
            // too, with ERROR.
            await Assert.ThrowsAnyAsync<Exception>(() => fm.ReadFileContentAsync("missing.txt"));
            Assert.Equal(FileManager.FileOperationResult.NOT_FOUND, fm.LastResult);

            File.WriteAllText(Path.Combine(fm.LocalDir, "empty.txt"), "");
            var e = await Assert.ThrowsAnyAsync<Exception>(() => fm.ReadFileContentAsync("empty.txt"));
            Assert.Contains("no content", e.Message);
            Assert.Equal(FileManager.FileOperationResult.ERROR, fm.LastResult);
        }

        [Fact]
        public async Task DownloadFileAsync_NamesTheFileInItsProgressAndGives404AsNotFound()
        {
            string web = TestDirs.New();
            File.WriteAllBytes(Path.Combine(web, "big.bin"), new byte[200000]);
            using (var server = new WebServer(web))
            {
                var fm = New(server.Uri);
                var details = new List<string>();
                // At least one progress event must carry the file name as detail, and none an
                // empty detail.
                fm.OnProgress += (progress, detail) => details.Add(detail);
                // Returns the full path of the saved copy in LocalDir.
                Assert.Equal(Path.Combine(fm.LocalDir, "big.bin"), await fm.DownloadFileAsync("big.bin"));
                Assert.Equal(200000, new FileInfo(Path.Combine(fm.LocalDir, "big.bin")).Length);
                Assert.Contains("big.bin", details);
                Assert.DoesNotContain("", details);

                // An HTTP 404 throws and shows up as NOT_FOUND.
                await Assert.ThrowsAnyAsync<Exception>(() => fm.DownloadFileAsync("missing.zip"));
                Assert.Equal(FileManager.FileOperationResult.NOT_FOUND, fm.LastResult);
            }
        }

        [Fact]
        public async Task WriteFileContentAsync_ReplacesALongerFile()
        {
            var fm = New();
            File.WriteAllText(Path.Combine(fm.InstallDir, "db.json"), "a much longer old content");
            // No tail of the longer old content may remain after writing the new one.
            await fm.WriteFileContentAsync("db.json", "new");
            Assert.Equal("new", File.ReadAllText(Path.Combine(fm.InstallDir, "db.json")));
            Assert.Equal(FileManager.FileOperationResult.WRITTEN, fm.LastResult);
        }

        [Fact]
        public async Task UnzipFileAsync_UnpacksBelowInstallDirAndRefusesAnEntryThatClimbsOut()
        {
            var fm = New();
            // Arguments are entry name and content pairs.
            TestDirs.Zip(Path.Combine(fm.LocalDir, "a.zip"), "bin/", "", "bin/tool", "tool", "readme", "readme");
            TestDirs.Zip(Path.Combine(fm.LocalDir, "evil.zip"), "ok", "ok", "../evil", "evil");
            var progress = new List<int>();
            fm.OnProgress += (p, detail) => progress.Add(p);

            await fm.UnzipFileAsync("a.zip", "sdk");
            Assert.Equal("tool", File.ReadAllText(Path.Combine(fm.InstallDir, "sdk", "bin", "tool")));
            Assert.Equal("readme", File.ReadAllText(Path.Combine(fm.InstallDir, "sdk", "readme")));
            // Three entries give 0, 33 and 66, the share done before each entry, with no 100 at
            // the end.
            Assert.Equal(new[] { 0, 33, 66 }, progress);
            Assert.Equal(FileManager.FileOperationResult.WRITTEN, fm.LastResult);

            // An entry named ../evil would land outside the target folder; the unzip throws,
            // writes no file there and sets ERROR.
            var e = await Assert.ThrowsAnyAsync<Exception>(() => fm.UnzipFileAsync("evil.zip", "sdk2"));
            Assert.Contains("lies outside", e.Message);
            Assert.False(File.Exists(Path.Combine(fm.InstallDir, "evil")));
            Assert.Equal(FileManager.FileOperationResult.ERROR, fm.LastResult);
        }

        [Fact]
        public async Task CopyAndRemove_ReportProgressAndTheirResult()
        {
            var fm = New();
            File.WriteAllBytes(Path.Combine(fm.LocalDir, "big.bin"), new byte[200000]);
            var progress = new List<int>();
            fm.OnProgress += (p, detail) => progress.Add(p);

            await fm.CopyFileAsync("big.bin", "copy");
            // The values match 65536-byte steps through 200000 bytes: 32.8, 65.5 and 98.3 percent
            // truncate to 32, 65 and 98, then 100.
            Assert.Equal(new[] { 32, 65, 98, 100 }, progress);
            Assert.Equal(FileManager.FileOperationResult.WRITTEN, fm.LastResult);
            progress.Clear();
            // Takes full paths, creates the missing sub folder here and raises no progress.
            await fm.DirectCopyFileAsync(Path.Combine(fm.InstallDir, "copy", "big.bin"), Path.Combine(fm.InstallDir, "copy", "sub", "big2.bin"), true);
            Assert.Empty(progress);
            Assert.Equal(FileManager.FileOperationResult.WRITTEN, fm.LastResult);
            // Lists files relative to the given folder, sub folders included.
            Assert.Equal(new[] { "big.bin", Path.Combine("sub", "big2.bin") }, fm.GetDirectoryList(Path.Combine(fm.InstallDir, "copy"), "").OrderBy(f => f));

            await fm.RemoveDirectoryAsync("copy");
            // Removing the two files reports 0, 50 and 100; removing the gone folder again sets
            // NOT_FOUND without throwing.
            Assert.Equal(new[] { 0, 50, 100 }, progress);
            Assert.Equal(FileManager.FileOperationResult.DELETED, fm.LastResult);
            Assert.False(Directory.Exists(Path.Combine(fm.InstallDir, "copy")));
            await fm.RemoveDirectoryAsync("copy");
            Assert.Equal(FileManager.FileOperationResult.NOT_FOUND, fm.LastResult);
        }

        [Fact]
        public void SaveFavicon_WritesAnIconThatLoadsBack()
        {
            string dir = TestDirs.New();
            var fm = new FileManager { InstallDir = dir };
            // The icon is written under InstallDir and must load back with a nonzero width.
            fm.SaveFavicon("favicon.ico");
            using (var icon = new Icon(Path.Combine(dir, "favicon.ico")))
            {
                Assert.True(icon.Width > 0);
            }
            Assert.Equal(FileManager.FileOperationResult.WRITTEN, fm.LastResult);
        }

        [Fact]
        public void OfflineFilesAndReadonlyFlags()
        {
            var fm = New();
            var file = new SDKItemFile("", "ext.vsix", "", SDKItemFile.Actions.VSIX_SETUP, "", null);
            // Throws while the file is not in LocalDir; once it is there, LocalFile is set to its
            // full path.
            Assert.ThrowsAny<Exception>(() => fm.CheckOfflineFile(file));
            File.WriteAllText(Path.Combine(fm.LocalDir, "ext.vsix"), "vsix");
            fm.CheckOfflineFile(file);
            Assert.Equal(Path.Combine(fm.LocalDir, "ext.vsix"), file.LocalFile);
            // The one-argument form lists LocalDir here, which holds only ext.vsix.
            Assert.Equal(new[] { "ext.vsix" }, fm.GetDirectoryList(""));

            string sub = Path.Combine(fm.InstallDir, "a", "b");
            Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(sub, "f"), "f");
            File.SetAttributes(Path.Combine(sub, "f"), FileAttributes.ReadOnly);
            // Clears the read-only flag on a file two folders below the start.
            FileManager.RemoveReadonlyFlagsRecursive(fm.InstallDir);
            Assert.False(File.GetAttributes(Path.Combine(sub, "f")).HasFlag(FileAttributes.ReadOnly));
        }

        [Fact]
        public async Task VSIX_InstallAndUninstallRunTheInstaller()
        {
            var fm = New();
            string log = Path.Combine(fm.InstallDir, "vsix.log");
            // Each run leaves its argument string as one line of the log, which the assertions
            // below compare.
            var vsix = new SDKExtensionInstallation() { VSPath = TestDirs.Stubs, VSInstanceID = "abc", InstalledExtensionID = InstallerCore.VSID, vsixFile = new SDKItemFile("", "ext.vsix", "", SDKItemFile.Actions.VSIX_SETUP, "", null) };
            File.WriteAllText(Path.Combine(fm.LocalDir, "ext.vsix"), "vsix");
            fm.CheckOfflineFile(vsix.vsixFile);

            await fm.InstallVSIXAsync(vsix, log);
            await fm.UninstallVSIXAsync(vsix, log);
            string[] lines = File.ReadAllLines(log);
            // Install passes the instance ID and the local .vsix path; uninstall passes the
            // extension ID from InstallerCore.VSID instead of a file.
            Assert.Equal("/admin /quiet /logFile:" + log + " /instanceids:abc " + vsix.vsixFile.LocalFile, lines[0]);
            Assert.Equal("/admin /quiet /logFile:" + log + " /uninstall:" + InstallerCore.VSID + " /instanceids:abc", lines[1]);

            File.Delete(vsix.vsixFile.LocalFile);
            // With the .vsix gone, the run exits with code 1 and the message names it.
            var e = await Assert.ThrowsAnyAsync<Exception>(() => fm.InstallVSIXAsync(vsix, log));
            Assert.Contains("Installing Visual Studio Extension failed (exit code 1)", e.Message);

            vsix.VSPath = TestDirs.New();
            // A shell script named like the installer prints busy and exits 3; chmod makes it
            // executable, so this part relies on a Unix shell.
            File.WriteAllText(Path.Combine(vsix.VSPath, "vsixinstaller.exe"), "#!/bin/sh\necho busy\nexit 3\n");
            Process.Start("chmod", "+x " + Path.Combine(vsix.VSPath, "vsixinstaller.exe")).WaitForExit();
            e = await Assert.ThrowsAnyAsync<Exception>(() => fm.InstallVSIXAsync(vsix, log));
            // The message joins the exit code, the name found for it (none for 3) and the
            // program's output.
            Assert.Equal("VSIX Installer returned with error code 3 (<unkown error>, busy\n)", e.Message);
            // A Linux exit code has 8 bits, so the installer's own codes (2001 to 2005) are named here directly.
            Assert.Equal("NoApplicableSKUsException", typeof(FileManager).GetMethod("VSIXErrMsg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fm, new object[] { 2003 }));
        }
    }
}
