/*
 * xUnit tests for SetupJSON, which reads the manifest and installed database, for the item
 * planning in ItemsManager, and for SDKVersion parsing, ordering and build-number packing.
 * Fixtures are JSON written with single quotes. The Files helper turns them into double quotes and
 * puts them in one fresh folder that serves as both local and install directory, with downloading
 * off. The Setup manifest defines three products, sdk, tools and vsix, which several tests load
 * whole or alter by string replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using calneRen;
using obreRex;
using Xunit;

namespace belroMex.Tests
{
    public class SetupJSONTests
    {
        /// <summary>
        /// sdk depends on tools and takes its version and display name from the sdkVersion
        /// variable; a second variable whose name differs only in case must not be used, as the
        /// expected display name shows. Its second file is a .vsix with no action.
        /// </summary>
        public const string Setup =
            "{'vars':[{'name':'sdkVersion','value':'13.0.2628'},{'name':'SDKVERSION','value':'0'}],'type':'belroMex','version':'1.2','release':'ABC'," +
            "'config':{'downloadSource':'http://127.0.0.1:1/sdk','productList':['sdk','tools','vsix']},'productDetails':{" +
            "'sdk':{'displayName':'SDK ${sdkVersion}','version':'${sdkVersion}','isSelectable':'true','releaseID':'r1','sdkName':'13r1','dependencies':['tools'],'files':[{'hash':'H1','name':'sdk.zip','dest':'sdk/13r1'},{'hash':'H4','name':'tool.vsix','dest':'sdk'}]}," +
            "'tools':{'displayName':'Tools','version':'1.0','selectByDefault':'false','files':[{'hash':'H2','name':'tools.zip','dest':'tools','action':'unzip'}]}," +
            "'vsix':{'displayName':'Ext','version':'13.0','isSelectable':'true','isVisualStudioExtension':'true','files':[{'hash':'H3','name':'ext.vsix','vsixDetails':{'extensionGUID':'G','minVisualStudioVersion':'15.2','maxVisualStudioVersion':'*'}}]}}}";

        /// <summary>A FileManager whose LocalDir and InstallDir are one new folder holding the given files.</summary>
        public static FileManager Files(params string[] nameAndContent)
        {
            string dir = TestDirs.New();
            // Arguments come as name and content pairs, so an odd count throws on the missing
            // content; single quotes become double quotes before writing.
            for (int i = 0; i < nameAndContent.Length; i += 2) File.WriteAllText(Path.Combine(dir, nameAndContent[i]), nameAndContent[i + 1].Replace('\'', '"'));
            // With AutoDownloadFiles off, a file missing from the folder is not fetched.
            return new FileManager() { LocalDir = dir, InstallDir = dir, AutoDownloadFiles = false };
        }

        [Fact]
        public async Task LoadWriteAndLoadTheInstalledDB_KeepsTheItems()
        {
            var fm = Files("setup.json", Setup);
            var setup = new SetupJSON(fm);
            await setup.LoadAsync("setup.json");
            Assert.True(setup.IsSetupJSON);
            Assert.Equal("http://127.0.0.1:1/sdk", setup.DownloadURI);
            // Release and file hashes come back lower-cased: ABC gives abc, H1 gives h1.
            Assert.Equal("abc", setup.ReleaseHash);
            var sdk = setup.SDKItems[0];
            Assert.Equal("SDK 13.0.2628", sdk.DisplayName);
            Assert.Equal("13.0.2628", sdk.Version.ToString());
            // The dependency name resolves to the very tools item object, not a copy.
            Assert.Same(setup.SDKItems[1], sdk.Dependencies.Single());
            // With no action entry, sdk.zip gets UNZIP and tool.vsix gets VSIX_SETUP.
            Assert.Equal(SDKItemFile.Actions.UNZIP, sdk.Files[0].Action);
            Assert.Equal("h1", sdk.Files[0].Hash);
            Assert.Equal(SDKItemFile.Actions.VSIX_SETUP, sdk.Files[1].Action);
            Assert.True(setup.SDKItems[2].IsVisualStudioExtension);
            Assert.Equal("15.2", setup.SDKItems[2].Files[0].VSIX.VSVersionMin.ToString());

            // Turns the loaded manifest into an installed database: all three items are set
            // installed, then written to db.json in the same folder.
            setup.IsSetupJSON = false;
            setup.SDKItemsInstalled = setup.SDKItems;
            await setup.WriteAsync("db.json");
            var db = new SetupJSON(fm);
            await db.LoadAsync("db.json");

            Assert.False(db.IsSetupJSON);
            // Only sdk and tools come back as installed; vsix is not among them.
            Assert.Equal(new[] { "sdk", "tools" }, db.SDKItemsInstalled.Select(i => i.Name));
            for (int i = 0; i < 3; i++)
            {
                var (a, b) = (setup.SDKItems[i], db.SDKItems[i]);
                Assert.Equal((a.Name, a.DisplayName, a.IsSelectableItem, a.ReleaseID, a.SDKName, a.SelectByDefault), (b.Name, b.DisplayName, b.IsSelectableItem, b.ReleaseID, b.SDKName, b.SelectByDefault));
                // Files are compared with SequenceEqual, so their order must survive the round
                // trip.
                Assert.True(a.Version == b.Version && a.Files.SequenceEqual(b.Files));
                Assert.Equal(a.Dependencies.Select(d => d.Name), b.Dependencies.Select(d => d.Name));
            }
        }

        /// <summary>
        /// Each row cuts or swaps one fragment of Setup and expects loading to fail with a message
        /// containing the given text. Replace hits every occurrence, so removing the isSelectable
        /// entry strips it from both sdk and vsix and leaves no selectable product.
        /// </summary>
        [Theory]
        [InlineData("'type':'belroMex',", "", "property type not found")]
        [InlineData("'type':'belroMex'", "'type':'other'", "unkown value for 'type'")]
        [InlineData("'version':'1.2',", "", "property version not found")]
        [InlineData("'release':'ABC',", "", "property release not found")]
        [InlineData("'productList':['sdk','tools','vsix']", "'productList':[]", "config.productList")]
        [InlineData("'productDetails':{", "'productDetails':{},'x':{", "productDetails not found")]
        [InlineData("'productList':['sdk',", "'productList':['none','sdk',", "'none' not found")]
        [InlineData("'displayName':'Tools',", "", "tools.displayName")]
        [InlineData("'files':[{'hash':'H2','name':'tools.zip','dest':'tools','action':'unzip'}]", "'files':[]", "tools.files not found")]
        [InlineData("'hash':'H2',", "", "tools.files.hash")]
        [InlineData("'name':'tools.zip',", "", "tools.files.name")]
        [InlineData("'dest':'tools',", "", "tools.files.dest")]
        [InlineData("'vsixDetails'", "'details'", "vsix.files.vsixDetails not found")]
        [InlineData("'extensionGUID':'G',", "", "vsixDetails.id")]
        [InlineData("'action':'unzip'", "'action':'explode'", "Unkown action string")]
        [InlineData("'version':'${sdkVersion}'", "'version':'${nope}'", "${nope}")]
        [InlineData("'dependencies':['tools']", "'dependencies':['none']", "none is defined as dependency")]
        [InlineData("'isSelectable':'true',", "", "no selectable product")]
        public async Task Load_RefusesAnIncompleteManifest(string part, string replacement, string message)
        {
            var fm = Files("setup.json", Setup.Replace(part, replacement));
            var e = await Assert.ThrowsAnyAsync<Exception>(() => new SetupJSON(fm).LoadAsync("setup.json"));
            Assert.Contains(message, e.Message);
        }
    }

    public class ItemsManagerTests
    {
        /// <summary>
        /// Header of an installed database listing sdk and vsix as installed; the test appends
        /// Setup's product details to it.
        /// </summary>
        const string DB = "{'vars':[{'name':'sdkVersion','value':'13.0.2628'}],'type':'obreRexInstalledDB','version':'1.2','release':'abc','config':{'installedProducts':['sdk','vsix'],'productList':['sdk','tools','vsix']},'productDetails':{";

        [Fact]
        public async Task InitAsync_ReadsBothTypesAndMarksTheInstalledItems()
        {
            // db.json is this header plus everything after the productDetails opening in Setup, so
            // both files describe the same three products.
            var fm = SetupJSONTests.Files("setup.json", SetupJSONTests.Setup, "db.json", DB + SetupJSONTests.Setup.Split(new[] { "'productDetails':{" }, StringSplitOptions.None)[1]);
            var setup = new ItemsManager(fm);
            await setup.InitAsync("setup.json");
            Assert.Equal(ItemsManager.ItemsType.SETUP_ITEMS, setup.Type);
            Assert.Equal("1.2", setup.InstallerVersion.ToString());
            // A setup manifest marks nothing installed.
            Assert.Empty(setup.ItemsInstalled);

            var installed = new ItemsManager(fm);
            await installed.InitAsync("db.json");
            Assert.Equal(ItemsManager.ItemsType.INSTALLED_ITEMS, installed.Type);
            // Although vsix is listed, only sdk ends up in ItemsInstalled; tools, which sdk
            // depends on, counts as installed without being listed, and vsix does not.
            Assert.Equal(new[] { "sdk" }, installed.ItemsInstalled.Select(i => i.Name));
            Assert.True(installed.GetItemByName("tools").IsInstalled);
            Assert.False(installed.GetItemByName("vsix").IsInstalled);
        }

        [Fact]
        public async Task InitAsync_WithoutTheFileLeavesSetupJSONFoundFalse()
        {
            // Without the file and with downloading off, InitAsync does not throw but leaves
            // SetupJSONFound false.
            var offline = new ItemsManager(SetupJSONTests.Files());
            await offline.InitAsync("setup.json");
            Assert.False(offline.SetupJSONFound);

            using (var server = new WebServer(TestDirs.New()))
            {
                var fm = SetupJSONTests.Files();
                fm.AutoDownloadFiles = true;
                // Served from an empty folder, the request fails and LastResult records NOT_FOUND,
                // again without an exception.
                fm.Init(server.Uri, fm.LocalDir, null);
                var online = new ItemsManager(fm);
                await online.InitAsync("setup.json");
                Assert.False(online.SetupJSONFound);
                Assert.Equal(FileManager.FileOperationResult.NOT_FOUND, fm.LastResult);
            }
        }

        [Fact]
        public void InitAsDefaultInstallDB_InstallsTheSDKTreeWithoutTheExtension()
        {
            var db = new ItemsManager(new FileManager());
            db.InitAsDefaultInstallDB();
            // The default database points at the default web path and marks every item except the
            // extension installed; its installed list holds sdk13r1 only, whose files with
            // dependencies number 5.
            Assert.Equal(Types.DEFAULT_INSTALLER_WEB_PATH, db.DownloadURI);
            Assert.Equal(new[] { "sdk13r1" }, db.ItemsInstalled.Select(i => i.Name));
            Assert.True(db.Items.Where(i => !i.IsVisualStudioExtension).All(i => i.IsInstalled));
            Assert.False(db.GetItemByName("vsix").IsInstalled);
            Assert.Equal(5, ItemsManager.GetFilesForItems(db.ItemsInstalled).Count);
            // 132628 is 13*10000+2628, and converting it yields a four-part Windows version.
            Assert.Equal("13.0.2628.0", new SDKVersion("132628").ConvertToWindowsVersion().ToString());
        }

        static SDKItem Item(string name, string version, string release, string hash)
        {
            // A selectable test item with one UNZIP file, name.zip, unpacked to a folder of the
            // same name.
            var item = new SDKItem(name, name, version, true, release);
            item.Files.Add(new SDKItemFile("", name + ".zip", name, SDKItemFile.Actions.UNZIP, hash, null));
            return item;
        }

        [Fact]
        public void CreateSetupProductList_ComparesVersionReleaseAndFiles()
        {
            var installed = new ItemsManager(new FileManager());
            var setup = new ItemsManager(new FileManager());
            // Each name tests one rule, installed against offered: 1.0 to 1.1 updates; the same
            // version and release with another hash stays; another release updates; with no
            // release a changed hash updates; identical files stay; an offer older than installed
            // (1.0 against 2.0) stays; an unknown item installs.
            installed.ItemsInstalled.AddRange(new[] { Item("older", "1.0", null, "h"), Item("same", "1.0", "r", "h"), Item("release", "1.0", "r", "h"), Item("hash", "1.0", null, "h"), Item("files", "1.0", null, "h"), Item("newer", "2.0", "r", "h") });
            setup.Items.AddRange(new[] { Item("older", "1.1", null, "h"), Item("same", "1.0", "r", "x"), Item("release", "1.0", "s", "h"), Item("hash", "1.0", null, "x"), Item("files", "1.0", null, "h"), Item("newer", "1.0", "r", "h"), Item("new", "1.0", null, "h") });
            var vsix = new SDKItem("vsix", "vsix", "1.0", true, null) { IsVisualStudioExtension = true };
            // The extension is left out of the plan: the expected dictionary, whose keys must
            // match exactly, has no vsix.
            setup.Items.Add(vsix);

            var plan = setup.CreateSetupProductList(installed);

            var actions = plan.Items.ToDictionary(i => i.Name, i => i.InstallAction);
            Assert.Equal(new Dictionary<string, SDKItemInstallAction> {
                { "older", SDKItemInstallAction.UPDATE }, { "same", SDKItemInstallAction.NONE }, { "release", SDKItemInstallAction.UPDATE },
                { "hash", SDKItemInstallAction.UPDATE }, { "files", SDKItemInstallAction.NONE }, { "newer", SDKItemInstallAction.NONE }, { "new", SDKItemInstallAction.INSTALL } }, actions);
            // Each planned entry links the offered item as NewVersion.
            Assert.Same(setup.Items[0], plan.Items[0].NewVersion);
            Assert.Equal(ItemsManager.ItemsType.PROCESSING_LIST_ITEMS, plan.Type);
        }

        [Fact]
        public void SetProcessingOff_DeletesAnUpdateAndDropsAnInstall()
        {
            var update = new SDKItem("a", "A", "1.0", true, null);
            update.InitInstallAction(SDKItemInstallAction.UPDATE, null);
            // Turning processing off makes a planned update a delete and a planned install
            // nothing.
            update.SetProcessing(false);
            Assert.Equal(SDKItemInstallAction.DELETE, update.InstallAction);

            var install = new SDKItem("b", "B", "1.0", true, null);
            install.InitInstallAction(SDKItemInstallAction.INSTALL, null);
            install.SetProcessing(false);
            Assert.Equal(SDKItemInstallAction.NONE, install.InstallAction);
        }

        [Fact]
        public void Lookups_FindItemsFilesVersionsAndWhatMayBeDeleted()
        {
            var tools = Item("tools", "1.0", null, "t");
            var a = Item("a", "1.0", null, "a");
            var b = Item("b", "2.0", null, "b");
            a.Dependencies.Add(tools);
            b.Dependencies.Add(tools);
            b.SDKName = "13r1";
            var hidden = new SDKItem("hidden", "hidden", "1.0", false, null);
            var items = new ItemsManager(new FileManager());
            items.Items.AddRange(new[] { a, b, hidden });

            // Given a and b as the two lists, only b comes back as deletable.
            Assert.Equal(new[] { b }, items.GetDeletableItems(new List<SDKItem> { a }, new List<SDKItem> { b }));
            // Each item's own file comes before its dependencies' files, and tools, shared by b
            // and a, is listed once.
            Assert.Equal(new[] { "b.zip", "tools.zip", "a.zip" }, ItemsManager.GetFilesForItems(new List<SDKItem> { b, a }).Select(f => f.FileName));
            Assert.Same(b, items.GetItemByName("b"));
            Assert.Null(items.GetItemByName("c"));
            Assert.Equal("2.0", items.GetAvailableSDKVersion("13r1").ToString());
            // The second argument set to true makes the lookup return null here.
            Assert.Null(items.GetAvailableSDKVersion("13r1", true));
            // hidden was built with false where the others pass true, and is not returned.
            Assert.Equal(new[] { a, b }, items.GetSelectableInstallItems());
        }
    }

    public class SDKVersionTests
    {
        [Fact]
        public void Parse_ReadsNumbersWildcardsAndStopsAtABadPart()
        {
            // A wildcard part is kept; a part with trailing letters keeps its leading digits, so
            // 3rc becomes 3; a part with none, x, becomes -1 and ends parsing, dropping the .3
            // after it.
            Assert.Equal("1.*.3", new SDKVersion("1.*.3").ToString());
            Assert.Equal("3.1", new SDKVersion("3rc.1").ToString());
            Assert.Equal("8.-1", new SDKVersion("8.x.3").ToString());
            Assert.False(new SDKVersion("").HasValue);
            Assert.Equal("", new SDKVersion("").ToString());
        }

        [Fact]
        public void Compare_HonoursWildcardsAndNullAsDefined()
        {
            SDKVersion none = null;
            Assert.True(new SDKVersion("1.*") == new SDKVersion("1.9"));
            // A version with fewer parts sorts first, so 1 is below 1.0; parts compare as numbers,
            // so 1.10 is above 1.9.
            Assert.True(new SDKVersion("1") < new SDKVersion("1.0"));
            Assert.True(new SDKVersion("1.10") > new SDKVersion("1.9"));
            // A wildcard matches any value, so 1.* is neither above nor below 1.9.
            Assert.False(new SDKVersion("1.*") < new SDKVersion("1.9"));
            // null ranks above every version here, not below.
            Assert.True(new SDKVersion("1.0") < none);
            Assert.False(none < new SDKVersion("1.0"));
            Assert.True(none > new SDKVersion("1.0"));
            Assert.Equal(-1, new SDKVersion("2.0").CompareTo(new SDKVersion("2.1")));
        }

        [Fact]
        public void BuildNumber_PacksBy10000AndUnpacksBack()
        {
            // 13.0.2628 packs to 13*10000+2628 = 132628; unpacking 13628 splits into 1 and 3628,
            // read as 1.0.3628.0.
            var packed = new SDKVersion("13.0.2628").ToInnoBuildNumber();
            Assert.Equal("132628", packed.ToString());
            Assert.Equal("13.0.2628.0", packed.ConvertToWindowsVersion().ToString());
            Assert.Equal("1.0.3628.0", new SDKVersion("13628").ConvertToWindowsVersion().ToString());
        }
    }
}
