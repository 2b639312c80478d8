/*
 * Loads a product catalogue from a setup or installed-items JSON, or builds a built-in installed
 * database, and compares an available catalogue with an installed one. The comparison produces a
 * processing list in which each item carries an install, update or no-op action. ItemsManager
 * expands items into their full dependency sets and file sets. SDKVersion parses and compares
 * dotted versions with wildcards, and SDKItemFile and SDKItem describe what each product unpacks
 * and what it depends on. SDKItem instances are shared between managers and lists, so actions and
 * install flags set on one list are seen through all of them. InitAsync or InitAsDefaultInstallDB
 * must run before the query methods, or the lists stay empty.
 */
using obreRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace calneRen
{
    public class ItemsManager
    {
        public FileManager            FileManager       { get; private set; }
        public List<SDKItem>          Items             { get; private set; } = new List<SDKItem>();
        public List<SDKItem>          ItemsInstalled    { get; private set; } = new List<SDKItem>();
        public string                 ReleaseHash       = "";
        /// <summary>
        /// Set to false only when loading fails and the file manager reports NOT_FOUND; any other
        /// load failure is rethrown instead.
        /// </summary>
        public bool                   SetupJSONFound    = true;

        // enums / props
        public enum ItemsType { SETUP_ITEMS, INSTALLED_ITEMS, PROCESSING_LIST_ITEMS };
        /// <summary>
        /// SETUP_ITEMS or INSTALLED_ITEMS come from the loaded JSON or the default database, while
        /// PROCESSING_LIST_ITEMS marks a list built by CreateSetupProductList.
        /// </summary>
        public ItemsType              Type                      { get; set; }
        public string                 DownloadURI               { get; set; }
        public SDKVersion             InstallerVersion          { get; set; }

        // --- public interface ---
        public ItemsManager(FileManager fileManager)
        {
            FileManager = fileManager;
        }

        /// <summary>
        /// ConfigureAwait(false) lets the property assignments after the load run off the caller's
        /// context. A missing file leaves Items empty and the other properties unset rather than
        /// throwing.
        /// </summary>
        public async Task InitAsync(string fileName)
        {
            SetupJSON json = new SetupJSON(FileManager);
            try { await json.LoadAsync(fileName).ConfigureAwait(false); }
            catch(Exception) {
                // The exception itself is not inspected: whether the load counts as "not found"
                // depends on FileManager having recorded the result of this failed call in
                // LastResult.
                if (FileManager.LastResult ==  FileManager.FileOperationResult.NOT_FOUND)
                { SetupJSONFound = false;  return; }
                // Bare throw rethrows the original exception with its stack trace.
                throw;
            }
            InstallerVersion  = json.InstallerVersion;
            Type              = json.IsSetupJSON ? ItemsType.SETUP_ITEMS : ItemsType.INSTALLED_ITEMS;
            DownloadURI       = json.DownloadURI;
            ReleaseHash       = json.ReleaseHash;
            Items             = json.SDKItems;
            if(Type == ItemsType.INSTALLED_ITEMS) {
                ItemsInstalled = new List<SDKItem>();
                foreach(var i in json.SDKItemsInstalled) {
                    // A null entry in the installed list is treated as a broken catalogue, and the
                    // whole load fails.
                    if (i == null) throw new Exception("JSON error: an item is defined as installed, but canot be found in product list.");
                    if (string.IsNullOrEmpty(i.DisplayName)) i.DisplayName = i.Name;
                    // Items with no files, or whose first file is a VSIX setup, are neither
                    // flagged as installed nor added to ItemsInstalled.
                    if (i.Files.Count > 0 && i.Files[0].Action != SDKItemFile.Actions.VSIX_SETUP) {
                        // Setting IsInstalled also marks every dependency as installed,
                        // recursively.
                        i.IsInstalled = true;
                        ItemsInstalled.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the version of the first item whose SDKName matches, searching the installed
        /// list or the full list, or null when nothing matches.
        /// </summary>
        public SDKVersion GetAvailableSDKVersion(string sdkName, bool checkForInstalledItems = false)
        {
            var items = checkForInstalledItems ? ItemsInstalled : Items;
            foreach (var i in items)
            {
                if (i.SDKName == sdkName) return i.Version;
            }
            return null;
        }

        /// <summary>
        /// Keeps the order of Items and returns a new list, so callers can change it without
        /// touching Items.
        /// </summary>
        public List<SDKItem> GetSelectableInstallItems()
        {
            List<SDKItem> retList = new List<SDKItem>();
            foreach (var i in Items)
            {
                if (i.IsSelectableItem) retList.Add(i);
            }
            return retList;
        }
        /// <summary>
        /// Returns each given item followed depth-first by its dependencies. For [sdk13r1] from the
        /// default database the result is sdk13r1, compArm, compDev, libs, compX64. Top-level items
        /// are skipped by reference if already present, but dependencies are deduplicated by Name.
        /// </summary>
        public static List<SDKItem> GetAllItemsByDependency(List<SDKItem> items)
        {
            var allItems = new List<SDKItem>();
            foreach (var item in items)
            {
                var foundItem = allItems.Find(x => x == item);
                if (foundItem == null)
                {
                    allItems.Add(item);
                    AddDependencyItems(item, ref allItems);
                }
            }
            return allItems;
        }

        /// <summary>
        /// Expands both lists with their dependencies and returns the removal items whose Name is
        /// absent from the keep set. Keeping compX64 and removing compArm yields only compArm,
        /// because compDev and libs are still needed by compX64.
        /// </summary>
        public List<SDKItem> GetDeletableItems(List<SDKItem> itemsToKeep, List<SDKItem> itemsToRemove)
        {
            var itemsToKeepList   = GetAllItemsByDependency(itemsToKeep);
            var itemsToRemoveList = GetAllItemsByDependency(itemsToRemove);
            var deletableItems = new List<SDKItem>();
            foreach (var itemToRemove in itemsToRemoveList)
            {
                var foundItem = itemsToKeepList.Find(x => x.Name == itemToRemove.Name);
                if (foundItem == null) deletableItems.Add(itemToRemove);
            }
            return deletableItems;
        }

        /// <summary>
        /// FileList already folds in each item's dependency files. Duplicates across items are then
        /// dropped by Name (display name, else file name), and the first occurrence wins.
        /// </summary>
        public static List<SDKItemFile> GetFilesForItems(List<SDKItem> items)
        {
            var fileList = new List<SDKItemFile>();
            foreach (var i in items)
            {
                foreach (var f in i.FileList())
                {
                    var foundFile = fileList.Find(x => x.Name == f.Name);
                    if (foundFile == null) fileList.Add(f);
                }
            }
            return fileList;
        }

        /// <summary>
        /// Searches only Items, not ItemsInstalled, and returns null when no item has that name.
        /// </summary>
        public SDKItem GetItemByName(string itemName)
        {
            return Items.Find(x => x.Name == itemName);
        }

        /// <summary>
        /// Builds a fixed catalogue in which sdk13r1 depends on both compilers, and each compiler
        /// depends on the shared buildTools and libs instances. An empty InstallerVersion string
        /// parses to a version with no value.
        /// </summary>
        public void InitAsDefaultInstallDB()
        {
            Type = ItemsType.INSTALLED_ITEMS;
            DownloadURI = Types.DEFAULT_INSTALLER_WEB_PATH;
            InstallerVersion = new SDKVersion("");

            ItemsInstalled   = new List<SDKItem>();
            // support tools
            var compDev      = new SDKItem("buildTools", "Build tools", null, false, null);
            compDev.Files.Add(new SDKItemFile("Build tools 1.0", "pelvovo.build-tools.1.0.zip", @"app-platform-buildtls",                     SDKItemFile.Actions.UNZIP, "", null));
            // app platform libraries
            var libs         = new SDKItem("appPlatformLib8",    "App Platform libraries 8", "", false, null);
            libs.Files.Add(   new SDKItemFile("App Platform libraries 8"        , "pelvovo.app-platform-libs.8.zip", @"app-platform-libs/8",     SDKItemFile.Actions.UNZIP, "", null));
            // compiler components
            var compArm      = new SDKItem("compiler7_arm", "Compiler for ARM", "", false, null);
            compArm.Files.Add(new SDKItemFile("GCC compiler 7.2.0 (ARM)"        , "pelvovo.gcc.arm.7.2.0.zip",       @"arm-7.2.0-linux-gnu",      SDKItemFile.Actions.UNZIP, "", null));
            compArm.Dependencies.Add(compDev);
            compArm.Dependencies.Add(libs);

            var compX64      = new SDKItem("compiler7_x64", "Compiler for x64", "", false, null);
            compX64.Files.Add(new SDKItemFile("GCC compiler 7.2.0 (x86_64)"     , "pelvovo.gcc.x86_64.7.2.0.zip",    @"x86_64-7.2.0-linux-gnu",   SDKItemFile.Actions.UNZIP, "", null));
            compX64.Dependencies.Add(compDev);
            compX64.Dependencies.Add(libs);
            // sdk 13r1
            var sdk13r1      = new SDKItem("sdk13r1", "13r1 SDK", null, true, null);
            sdk13r1.Files.Add(new SDKItemFile("SDK files for 13r1"             , "pelvovo.sdk.13r1.132628.zip",     @"sdk/13r1",                 SDKItemFile.Actions.UNZIP, "", null));
            sdk13r1.Dependencies.Add(compArm);
            sdk13r1.Dependencies.Add(compX64);
            // The recursive setter also marks both compilers, libs and buildTools as installed,
            // but only sdk13r1 is put into ItemsInstalled.
            sdk13r1.IsInstalled = true;
            // visual studio extension
            var vsx = new SDKItem("vsix", "Visual Studio Extension", "1.0.0.0", true, null);
            vsx.IsVisualStudioExtension = true;
            // The maximum is an empty SDKVersion, so HasMaxVSVersion is false and only the 15.2
            // minimum applies.
            var vsix = new SDKItemFile.VSIXDetails("obreRexPackage.d5e92965-1253-414f-a7ec-c3feba9c73ee", new SDKVersion("15.2"), new SDKVersion());
            vsx.Files.Add(new SDKItemFile("",  "obreRex.13.0.2628.0.vsix", "",  SDKItemFile.Actions.VSIX_SETUP, "", vsix));

            Items = new List<SDKItem>() { sdk13r1, compArm, compX64, libs, compDev, vsx };
            ItemsInstalled.Add(sdk13r1);
        }

        /// <summary>
        /// Call on the manager holding available items, passing the installed manager. Installed
        /// selectable non-extension items are kept, and available ones missing by Name are added
        /// with INSTALL. Matching ones get an action from InstallActionForItem on the installed
        /// instance, with the available item as NewVersion. The returned list holds the same
        /// SDKItem instances as both managers, and installed items with no available match get no
        /// new action here.
        /// </summary>
        public ItemsManager CreateSetupProductList(ItemsManager installedItems)
        {
            var ret = new ItemsManager(FileManager);
            ret.Type = ItemsType.PROCESSING_LIST_ITEMS;
            // ToList copies the filtered items into a new list, so adding to ret.Items leaves the
            // installed manager's list unchanged.
            ret.Items = installedItems.ItemsInstalled.Where(x => x.IsSelectableItem && !x.IsVisualStudioExtension).ToList();
            List<SDKItem> newItems = new List<SDKItem>();
            foreach(var i in Items)
            {
                if(i.IsSelectableItem && !i.IsVisualStudioExtension)
                {
                    var foundItem = ret.Items.Find(x => x.Name == i.Name);
                    if (foundItem == null)
                    {
                        // The available item itself is changed and moved into the result, not a
                        // copy.
                        i.InitInstallAction(SDKItemInstallAction.INSTALL, null); 
                        ret.Items.Add(i);
                    }
                    else newItems.Add(i);
                }
            }
            // set install action for items to update
            foreach(var newItem in newItems)
            {
                var itemToUpdate = ret.Items.Find(x => x.Name == newItem.Name);
                // compare version
                itemToUpdate.InitInstallAction(InstallActionForItem(itemToUpdate, newItem), newItem);
            }
            return ret;
        }
        /// <summary>
        /// Checks run in order and the first decisive one wins. A lower installed version means
        /// UPDATE, but a higher one falls through. When both release IDs are set, they alone
        /// decide. Otherwise any file without an exact counterpart means UPDATE.
        /// </summary>
        private SDKItemInstallAction InstallActionForItem(SDKItem itemToCheck,  SDKItem newItem)
        {
            // compare version
            if (itemToCheck.Version < newItem.Version) return SDKItemInstallAction.UPDATE;
           
            // compare release ids
            if (!string.IsNullOrEmpty(itemToCheck.ReleaseID) && !string.IsNullOrEmpty(newItem.ReleaseID))
            {
                if (itemToCheck.ReleaseID == newItem.ReleaseID) return SDKItemInstallAction.NONE;
                return SDKItemInstallAction.UPDATE;
            }
            
            // compare file name and destination path
            var oldList = itemToCheck.FileList();
            var newList = newItem.FileList();
            
            // Files are paired by FileName and DestPath and then compared with SDKItemFile
            // equality, which also checks Hash and VSIX. A missing partner leaves the pair
            // unequal, since a non-null file never equals null. Same name and path with hash "a"
            // against "b" therefore yields UPDATE.
            foreach (var oldF in oldList)
            {
                var newF = newList.Find(x => x.FileName == oldF.FileName && x.DestPath == oldF.DestPath );
                if (oldF != newF) return SDKItemInstallAction.UPDATE;
            }
            // The reverse pass catches files that exist only in the new item.
            foreach (var newF in newList)
            {
                var oldF = oldList.Find(x => x.FileName == newF.FileName && x.DestPath == newF.DestPath);
                if (newF != oldF) return SDKItemInstallAction.UPDATE;
            }
            return SDKItemInstallAction.NONE;
        }

        // --- private ---
        private static void AddDependencyItems(SDKItem item, ref List<SDKItem> itemList)
        {
            foreach (var dep in item.Dependencies)
            {
                if(itemList.Find(x => x.Name == dep.Name) == null) itemList.Add(dep);
                AddDependencyItems(dep, ref itemList);
            }
        }
    }

    /// <summary>
    /// Holds up to four parts, where -1 means the part was not given. numberSet records which parts
    /// were supplied, and isWildcard marks "*" parts, which are ignored in comparisons.
    /// </summary>
    public class SDKVersion
    {
        /// <summary>
        /// Indices into the numbers, isWildcard and numberSet arrays.
        /// </summary>
        static int MAJOR = 0, MINOR = 1, BUILD = 2, REVISION = 3;
        public int  Major            { get { return numbers[MAJOR]; } set { numbers[MAJOR] = value; numberSet[MAJOR] = true; } }
        public int  Minor            { get { return numbers[MINOR]; } set { numbers[MINOR] = value; numberSet[MINOR] = true; } }
        public int  Build            { get { return numbers[BUILD]; } set { numbers[BUILD] = value; numberSet[BUILD] = true; } }
        public int  Revision         { get { return numbers[REVISION]; } set { numbers[REVISION] = value; numberSet[REVISION] = true; } }
        /// <summary>
        /// A version has a value once its major part was set or parsed from a non-empty string.
        /// </summary>
        public bool HasValue         { get { return numberSet[MAJOR]; } }

        protected int[]  numbers     = new int[] { -1, -1, -1, -1 };
        protected bool[] isWildcard  = new bool[4];
        protected bool[] numberSet   = new bool[4];

        // --- public ---
        public SDKVersion() {}
        public SDKVersion(string versionString)
        {
            ParseVersion(versionString);
        }
        
        /// <summary>
        /// System.Version reports -1 for an unspecified Build or Revision, which matches this
        /// class's marker for a missing part. All four parts are still flagged as set.
        /// </summary>
        public SDKVersion(Version version)
        {
            Major = version.Major;
            Minor = version.Minor;
            Build = version.Build;
            Revision = version.Revision;
            isWildcard = new bool[4] { false, false, false, false };
        }
        public void MakeUnknown()
        {
            Major = Minor = Build = Revision = 0;
            isWildcard = new bool[4] { false, false, false, false };
        }
        /// <summary>
        /// Resets numbers and numberSet but not isWildcard, which GetNextNumber rewrites for each
        /// part it parses. Parsing stops at the first missing or non-numeric part unless that part
        /// is a wildcard. "13.*" sets Major 13 and wildcards from Minor onward, and prints back as
        /// "13.*".
        /// </summary>
        public void ParseVersion(string versionString)
        {
            numbers = new int[4] { -1, -1, -1, -1 };
            numberSet = new bool[4];
            numbers[MAJOR] = GetNextNumber(ref versionString, MAJOR);    if (Major == -1 && !isWildcard[MAJOR]) return;
            numbers[MINOR] = GetNextNumber(ref versionString, MINOR);    if (Minor == -1 && !isWildcard[MINOR]) return;
            numbers[BUILD] = GetNextNumber(ref versionString, BUILD);    if (Build == -1 && !isWildcard[BUILD]) return;
            numbers[REVISION] = GetNextNumber(ref versionString, REVISION);
        }
        /// <summary>
        /// Returns -1, 1 or 0 through the operators, so wildcards and missing parts follow the same
        /// rules as &lt; and &gt;.
        /// </summary>
        public int CompareTo(SDKVersion v)
        {
            return (this < v) ? -1 : (this > v) ? 1 : 0;
        }

        // operators
        public static bool operator ==(SDKVersion v1, SDKVersion v2) { if ((object)v1 != null) return v1.Equals(v2);  return (object)v2 == null; }
        public static bool operator !=(SDKVersion v1, SDKVersion v2) { return !(v1 == v2); }
        public static bool operator  <(SDKVersion v1, SDKVersion v2) { return IsLesser(v1, v2); }
        /// <summary>
        /// When exactly one side is null, IsLesser treats the non-null one as lesser, so a null
        /// version ranks above every real one.
        /// </summary>
        public static bool operator  >(SDKVersion v1, SDKVersion v2) { return !IsLesser(v1, v2) && v1 != v2; }
        public static bool operator <=(SDKVersion v1, SDKVersion v2) { return v1 == v2 || v1 < v2; }
        public static bool operator >=(SDKVersion v1, SDKVersion v2) { return v1 == v2 || v1 > v2; }

        public override string ToString()
        {
            if (!HasValue) return "";
            return VersionNumberToString();
        }
        /// <summary>
        /// Compares part by part, skipping a part when either side is a wildcard there. Because a
        /// missing part is -1, "13" does not equal "13.0", while "13.*" equals both "13.1" and
        /// "13.2".
        /// </summary>
        public override bool Equals(Object o)
        {
            SDKVersion version = o as SDKVersion;
            if (version != null)
            {
                if ((IgnoreVersion(this, version, MAJOR) || Major == version.Major) &&
                    (IgnoreVersion(this, version, MINOR) || Minor == version.Minor) &&
                    (IgnoreVersion(this, version, BUILD) || Build == version.Build) &&
                    (IgnoreVersion(this, version, REVISION) || Revision == version.Revision)) return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// This packs Major and Build into a single number as Major * 10000 + Build. Example:
        /// 13.0.2628 becomes 132628. A version that is only a number of 1000 or more is returned
        /// unchanged, as the same instance.
        /// </summary>
        public SDKVersion ToInnoBuildNumber()
        {
            if (Major >= 1000 && Minor == -1 && Build == -1 && Revision == -1) return this;
            SDKVersion retVersion = new SDKVersion();
            retVersion.Major = Major * 10000;
            // Minor and Revision are dropped, so 13.5 and plain 13 both become 130000.
            if (Build != -1) retVersion.Major += Build;
            return retVersion;
        }
        /// <summary>
        /// Reverses ToInnoBuildNumber. A multi-part version below 1000 is returned unchanged as the
        /// same instance. A packed number is split by 10000 when at least 10000, else by 1000, so
        /// 132628 becomes 13.0.2628.0 and 5123 becomes 5.0.123.0. A single number below 1000 is
        /// copied as is.
        /// </summary>
        public SDKVersion ConvertToWindowsVersion()
        {
            if (Major < 1000 && (Minor != -1 || Build != -1 || Revision != -1)) return this;
            SDKVersion retVersion = new SDKVersion();
            // Flags every part as set, so the result prints all four parts.
            retVersion.numberSet = new bool[4] { true, true, true, true };
            if (Major >= 1000)
            {
                int divider = 0;
                if (Major >= 10000) divider = 10000;
                else divider = 1000;
                retVersion.Major = Major / divider;
                retVersion.Build = Major - retVersion.Major * divider;
                retVersion.Minor = 0;
                retVersion.Revision = 0;
            }
            else
            {
                retVersion.Major = Major;
                retVersion.Minor = Minor;
                retVersion.Build = Build;
                retVersion.Revision = Revision;
            }
            return retVersion;
        }

        // --- private methods ---
        void SetWildcard(int id, bool flag)
        {
            // A wildcard applies to its own part and every later one, so "13.*" also ignores Build
            // and Revision.
            for (int i = id; i < REVISION + 1; i++) isWildcard[i] = flag;
        }
        static bool IgnoreVersion(SDKVersion v1, SDKVersion v2, int wildcardID)
        {
            return v1.isWildcard[wildcardID] || v2.isWildcard[wildcardID];
        }
        /// <summary>
        /// The first part, left to right, that is not wildcarded and differs decides the result.
        /// 13.0.2628 &lt; 13.1 holds because Minor 0 &lt; 1. Since missing parts are -1, 13 &lt;
        /// 13.0. Equal versions give false.
        /// </summary>
        static bool IsLesser(SDKVersion v1, SDKVersion v2)
        {
            bool nV1 = ((object)v1 == null);
            bool nV2 = ((object)v2 == null);
            if (!nV1 && nV2) return true;
            if (nV1 && !nV2) return false;
            for (int i = 0; i < 4; i++)
            {
                if (!IgnoreVersion(v1, v2, i) && v1.numbers[i] != v2.numbers[i])
                    return v1.numbers[i] < v2.numbers[i];
            }
            return false;
        }
        /// <summary>
        /// Marks the part as supplied only while input remains. After the last digit, trailing text
        /// is cut, so "0-rc" parses as 0. Text before a digit, as in "b2" or "1a2", fails to parse
        /// and yields -1.
        /// </summary>
        int GetNextNumber(ref string versionString, int numberID)
        {
            int retVal = -1;
            if (!string.IsNullOrEmpty(versionString))
            {
                numberSet[numberID] = true;
                var numberFilter = new char[10] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
                string str = GetNextPart(ref versionString);
                int idx = str.LastIndexOfAny(numberFilter);
                if (idx != -1 && idx < str.Length - 1) str = str.Substring(0, idx + 1);
                if (str == "*") SetWildcard(numberID, true);
                else
                {
                    SetWildcard(numberID, false);
                    int n; if (Int32.TryParse(str, out n)) retVal = n; else retVal = -1;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Consumes the text up to the first dot from the caller's string and returns it; the last
        /// part consumes the rest.
        /// </summary>
        string GetNextPart(ref string versionString)
        {
            string ret;
            int    idx = versionString.IndexOf('.');
            if (idx == -1) { ret = versionString; versionString = ""; }
            else { ret = versionString.Substring(0, idx); versionString = versionString.Substring(idx + 1); }
            return ret;
        }
        /// <summary>
        /// Stops at the first part that was never supplied, so "13.*" prints back as parsed rather
        /// than with four parts.
        /// </summary>
        string VersionNumberToString()
        {
            string ret = "";
            if (!numberSet[MAJOR]) return ret;
            ret = isWildcard[MAJOR] ? "*" : string.Format("{0}", Major);        
            if (!numberSet[MINOR]) return ret;
            ret += isWildcard[MINOR] ? ".*" : string.Format(".{0}", Minor);     
            if (!numberSet[BUILD]) return ret;
            ret += isWildcard[BUILD] ? ".*" : string.Format(".{0}", Build);     
            if (!numberSet[REVISION]) return ret;
            ret += isWildcard[REVISION] ? ".*" : string.Format(".{0}", Revision);
            return ret;
        }
    }

    /// <summary>
    /// Equality compares FileName, DestPath, Hash and VSIX details only, so DisplayName, LocalFile
    /// and Action do not matter when files are matched during update checks.
    /// </summary>
    public class SDKItemFile
    {
        public enum       Actions { COPY, UNZIP, VSIX_SETUP };
        public string     DisplayName { get; set; } = "";
        public string     FileName    { get; set; }
        public string     LocalFile   { get; set; } = "";
        public string     DestPath    { get; set; }
        public string     Hash        { get; set; } = "";
        public Actions    Action      { get; set; }
        public class VSIXDetails
        {
            public string     DestPathDisplay { get; set; } = "";
            public string     ExtensionGUID   { get; }
            public SDKVersion VSVersionMin    { get; }
            public SDKVersion VSVersionMax    { get; }
            /// <summary>
            /// An empty SDKVersion counts as no limit, as does null.
            /// </summary>
            public bool       HasMinVSVersion { get { return VSVersionMin != null && VSVersionMin.HasValue; } }
            public bool       HasMaxVSVersion { get { return VSVersionMax != null && VSVersionMax.HasValue; } }
            public VSIXDetails(string id, SDKVersion minVSVersion, SDKVersion maxVSVersion)
            {
                ExtensionGUID   = id;
                VSVersionMin    = minVSVersion;
                VSVersionMax    = maxVSVersion;
            }
            /// <summary>
            /// The SDKVersion bounds are shared with the source by reference, not duplicated.
            /// </summary>
            public VSIXDetails(VSIXDetails copyFrom)
            {
                ExtensionGUID   = copyFrom.ExtensionGUID;
                VSVersionMin    = copyFrom.VSVersionMin;
                VSVersionMax    = copyFrom.VSVersionMax;
                DestPathDisplay = copyFrom.DestPathDisplay;
            }
            public static bool operator ==(VSIXDetails detail1, VSIXDetails detail2) { if ((object)detail1 != null) return detail1.Equals(detail2); return (object)detail2 == null; }
            public static bool operator !=(VSIXDetails detail1, VSIXDetails detail2) { return !(detail1 == detail2); }
            /// <summary>
            /// Bounds are compared with SDKVersion equality, so wildcard parts match any value.
            /// </summary>
            public override bool Equals(Object o)
            {
                VSIXDetails detail = o as VSIXDetails;
                return detail != null &&
                    ExtensionGUID == detail.ExtensionGUID &&
                    VSVersionMin == detail.VSVersionMin &&
                    VSVersionMax == detail.VSVersionMax;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
        public VSIXDetails VSIX { get; }

        /// <summary>
        /// Falls back to FileName when no display name is given; GetFilesForItems deduplicates on
        /// this value.
        /// </summary>
        public string Name
        {
            get
            {
                if(!string.IsNullOrEmpty(DisplayName)) return DisplayName;
                return FileName;
            }
        }

        public SDKItemFile(string displayName, string fileName, string destPath, Actions action, string hash, VSIXDetails vsix)
        {
            DisplayName = displayName;
            FileName    = fileName;
            DestPath    = destPath;
            Hash        = hash;
            Action      = action;
            VSIX        = vsix;
        }
        public SDKItemFile(SDKItemFile copyFrom)
        {
            DisplayName = copyFrom.DisplayName;
            FileName    = copyFrom.FileName;
            LocalFile   = copyFrom.LocalFile;
            DestPath    = copyFrom.DestPath;
            Hash        = copyFrom.Hash;
            Action      = copyFrom.Action;
            // VSIX details are copied into a new object, so the copy can change DestPathDisplay
            // without affecting the source.
            VSIX        = copyFrom.VSIX == null ? null : new VSIXDetails(copyFrom.VSIX);
        }

        public string ActionStr()
        {
            switch (Action)
            {
                case Actions.UNZIP      : return "unzip";
                case Actions.COPY       : return "copy";
                case Actions.VSIX_SETUP : return "vsixSetup";
                default                 : return "<unkown>";
            }
        }

        // operators
        public static bool operator ==(SDKItemFile file1, SDKItemFile file2) { if ((object)file1 == null && (object)file2 == null) return true; if((object)file1 == null || (object)file2 == null) return false; return file1.Equals(file2); }
        public static bool operator !=(SDKItemFile file1, SDKItemFile file2) { return !(file1 == file2); }
        public override bool Equals(Object o)
        {
            SDKItemFile file = o as SDKItemFile;
            return file != null && this.FileName == file.FileName && this.DestPath == file.DestPath && this.Hash == file.Hash && this.VSIX == file.VSIX;
        }
        public override int GetHashCode() 
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A product entry whose files and dependencies together define what gets unpacked. Its install
    /// action can be toggled between the computed action and a deselected state.
    /// </summary>
    public class SDKItem
    {
        public System.Array DependencySDKItemNames;
        SDKItemInstallAction        originalInstallAction;
        private bool                isInstalled;

        public string               Name              { get; }
        public SDKVersion           Version           { get; }
        public SDKItem              NewVersion        { get; private set; }
        public string               DocFile           { get; set; } = "";
        public string               DocTitle          { get; set; } = "";
        public string               DisplayName       { get; set; }
        public string               ReleaseID         { get; set; }
        public bool                 IsSelectableItem  { get; }
        public bool                 IsVisualStudioExtension { get; set; }
        public bool                 SelectByDefault   { get; set; } = true;
        public string               SDKName           { get; set; }
        public SDKItemInstallAction InstallAction     { get; private set; }
        public bool                 NeedProcessing    { get { return InstallAction != SDKItemInstallAction.NONE; } }
        /// <summary>
        /// Setting either value pushes it down through all dependencies. Clearing one item
        /// therefore also clears dependencies that another installed item still shares.
        /// </summary>
        public bool                 IsInstalled
        {
            get { return isInstalled; }
            set
            {
                isInstalled = value;
                foreach(var f in Dependencies) f.IsInstalled = value;
            }
        }
        public List<SDKItem>     Dependencies { get; } = new List<SDKItem>();
        public List<SDKItemFile> Files        { get; } = new List<SDKItemFile>();
        /// <summary>
        /// A null or empty version string gives a Version without a value, not a null Version.
        /// </summary>
        public SDKItem(string name, string displayName, string version, bool isSelectable, string releaseID)
        {
            Name             = name;
            DisplayName      = displayName;
            Version          = new SDKVersion(version);
            IsSelectableItem = isSelectable;
            ReleaseID        = releaseID;
        }
        /// <summary>
        /// Returns the item's own files first, then its dependencies' files depth-first,
        /// deduplicated by FileName with the first occurrence kept.
        /// </summary>
        public List<SDKItemFile> FileList()
        {
            var fileList = new List<SDKItemFile>();
            GetAllProductFiles(fileList);
            return fileList;
        }

        /// <summary>
        /// True restores the action from InitInstallAction. False turns an INSTALL into NONE and
        /// any other original action, including NONE and UPDATE, into DELETE.
        /// </summary>
        public void SetProcessing(bool processing)
        {
            if (processing) InstallAction  = originalInstallAction;
            else            InstallAction  = originalInstallAction == SDKItemInstallAction.INSTALL ? SDKItemInstallAction.NONE : SDKItemInstallAction.DELETE;
        }
        /// <summary>
        /// Stores the action twice so SetProcessing can return to it after a deselect. newItem is
        /// the available counterpart, or null for a fresh install.
        /// </summary>
        public void InitInstallAction(SDKItemInstallAction installAction, SDKItem newItem)
        {
            InstallAction = originalInstallAction = installAction;
            NewVersion = newItem;
        }

        // --- private methods ---
        void GetAllProductFiles(List<SDKItemFile> fileList)
        {
            foreach (var file in Files)
            {
                var foundFile = fileList.Find(x => x.FileName == file.FileName);
                if (foundFile == null) fileList.Add(file);
            }
            foreach (var item in Dependencies) item.GetAllProductFiles(fileList);
        }
    }

    /// <summary>
    /// Tracks one Visual Studio instance's extension: what is installed there, which VSIX is
    /// available, and the action to take. ExtensionInstalled is derived from whether an installed
    /// version is known.
    /// </summary>
    public class SDKExtensionInstallation
    {
        SDKItemInstallAction originalInstallAction;
        public string           VSInstanceID                { get; set; } = "";
        public string           VSProductName               { get; set; } = "";
        public string           VSPath                      { get; set; } = "";
        public SDKVersion       VSVersion                   { get; set; } = null;
        public bool             ExtensionInstalled          { get { return InstalledExtensionVersion != null; } }
        public SDKVersion       InstalledExtensionVersion   { get; set; }
        public string           InstalledExtensionPath      { get; set; } = null;
        public string           InstalledExtensionID        { get; set; } = null;
        public SDKItem          vsixAvailable               { get; set; } = null;
        public SDKItemFile      vsixFile                    { get; set; } = null;
        public SDKItemInstallAction InstallAction           { get;  set; } = SDKItemInstallAction.NONE;
        public bool             NeedProcessing              { get { return InstallAction != SDKItemInstallAction.NONE; } }
        public string           DisplayName                 { get { return VSProductName  + " Extension"; } }

        public SDKExtensionInstallation() { }

        public void InitInstallAction(SDKItemInstallAction installAction)
        {
            InstallAction = originalInstallAction = installAction;
        }
        /// <summary>
        /// Same toggle as SDKItem: deselecting an INSTALL becomes NONE, and deselecting anything
        /// else becomes DELETE.
        /// </summary>
        public void SetProcessing(bool processing)
        {
            if (processing) InstallAction = originalInstallAction;
            else            InstallAction = originalInstallAction == SDKItemInstallAction.INSTALL ? SDKItemInstallAction.NONE : SDKItemInstallAction.DELETE;
        }
    }
}
