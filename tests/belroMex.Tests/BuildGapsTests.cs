using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using calneRen;
using obreRex;
using Xunit;

namespace belroMex.Tests
{
    public class BuildGapsTests
    {
        [Fact]
        public void SaveFavicon_WritesAnIconThatLoadsBack()
        {
            string dir = TestDirs.New();
            var fm = new FileManager { InstallDir = dir };
            fm.SaveFavicon("favicon.ico");
            using (var icon = new Icon(Path.Combine(dir, "favicon.ico")))
            {
                Assert.True(icon.Width > 0);
            }
            Assert.Equal(FileManager.FileOperationResult.WRITTEN, fm.LastResult);
        }

        [Fact]
        public async Task SetupJSON_ResolvesAVariableFromVars()
        {
            string dir = TestDirs.New();
            File.WriteAllText(Path.Combine(dir, "setup.json"),
                "{ \"vars\": [ { \"name\": \"ver\", \"value\": \"13.0\" } ], \"type\": \"belroMex\", \"version\": \"1.0\", \"release\": \"ABC\"," +
                "  \"config\": { \"productList\": [ \"sdk\" ] }," +
                "  \"productDetails\": { \"sdk\": { \"displayName\": \"SDK ${ver}\", \"version\": \"${ver}\", \"isSelectable\": \"true\"," +
                "    \"files\": [ { \"hash\": \"H\", \"name\": \"sdk.zip\", \"dest\": \"sdk\" } ] } } }");
            var fm = new FileManager { LocalDir = dir, InstallDir = dir };
            var json = new SetupJSON(fm);
            await json.LoadAsync("setup.json");
            Assert.Equal("SDK 13.0", json.SDKItems[0].DisplayName);
            Assert.Equal("abc", json.ReleaseHash);
        }

        [Fact]
        public void SetProcessingOff_DeletesAnUpdateAndDropsAnInstall()
        {
            var update = new SDKItem("a", "A", "1.0", true, null);
            update.InitInstallAction(SDKItemInstallAction.UPDATE, null);
            update.SetProcessing(false);
            Assert.Equal(SDKItemInstallAction.DELETE, update.InstallAction);

            var install = new SDKItem("b", "B", "1.0", true, null);
            install.InitInstallAction(SDKItemInstallAction.INSTALL, null);
            install.SetProcessing(false);
            Assert.Equal(SDKItemInstallAction.NONE, install.InstallAction);
        }
    }
}
