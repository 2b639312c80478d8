/*
 * Reads and writes a JSON manifest of SDK products through a FileManager. LoadAsync deserializes
 * the file and collects its "vars" first, so that later string lookups can resolve variables. It
 * then checks type, version and release, and calls ParseSetupItems to build SDKItems from
 * config.productList and productDetails, linking dependencies by name once all items exist. For
 * the installed-products kind it also maps config.installedProducts onto those parsed items.
 * WriteAsync rebuilds the json field from the current properties and items and serializes it, so
 * the file it writes holds resolved values rather than variables.
 */
namespace calneRen {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading.Tasks;
  using System.Web.Script.Serialization;
  using System.Windows.Forms;
  using obreRex;

  public class SetupJSON {
    /// <summary>
    /// Set once in the constructor and used for both the read in LoadAsync and the write in
    /// WriteAsync.
    /// </summary>
    private FileManager fileManager;
    /// <summary>
    /// Root object of the manifest; LoadAsync fills it from the file, and WriteAsync replaces it
    /// with a freshly built dictionary.
    /// </summary>
    public Dictionary<string, object> json;
    /// <summary>
    /// Only ever set to true, by ParseSetupItems when a parsed product is selectable; LoadAsync
    /// fails at its end while it is still false.
    /// </summary>
    private bool selectableItemFound;
    /// <summary>
    /// Passed to every JSONTools.GetString call that takes it, so "vars" must be loaded before any
    /// other value is read.
    /// </summary>
    private Dictionary<string, string> variables = new Dictionary<string, string>();

    /// <summary>
    /// Required on load and stored lower-cased there.
    /// </summary>
    public string ReleaseHash { get; set; } = "";
    /// <summary>
    /// May stay empty; both load paths accept a missing config.downloadSource.
    /// </summary>
    public string DownloadURI { get; set; } = "";

    /// <summary>
    /// Filled in config.productList order; WriteAsync emits products in the same order.
    /// </summary>
    public List<SDKItem> SDKItems = new List<SDKItem>();
    /// <summary>
    /// Stays null unless an installed-products manifest was loaded; WriteAsync writes
    /// config.installedProducts only when it is non-null.
    /// </summary>
    public List<SDKItem> SDKItemsInstalled;
    public bool Loaded { get; set; }
    public bool OfflineData { get; set; }

    // if this is true the json contains all installation files and not only files that are installed on the
    // system as it is the case for files that are located in directory pelvovo.sdk/config/sdk-manifest.json
    // Only files that are located in pelvovo.SDK/collateral/Setup/setup.json are instalaltion files
    public bool IsSetupJSON { get; set; }

    /// <summary>
    /// Must hold a value after loading; WriteAsync calls ToString on it, so it has to be set before
    /// writing.
    /// </summary>
    public SDKVersion InstallerVersion { get; set; }

    public SetupJSON(FileManager fileManager) {
      this.fileManager = fileManager;
    }

    /// <summary>
    /// Variables are stored in the order they appear, under their lower-cased names, as
    /// JSONTools.ResolveVariable looks them up; when a name is defined twice, the first value
    /// wins and later ones are ignored. Entries missing a name or a value are skipped.
    /// </summary>
    private void LoadVariables(Array jsonVarObject) {
      // Each array element is cast to a dictionary, so a "vars" entry that is not a JSON object
      // throws InvalidCastException.
      foreach (Dictionary<string, object> fileJSON in jsonVarObject) {
        string name = JSONTools.GetString("name", fileJSON);
        string value = JSONTools.GetString("value", fileJSON);

        if (name != null && value != null) {
          name = name.ToLower();
          if (!variables.ContainsKey(name)) {
            variables.Add(name, value);
          }
        }
      }
    }


    public async Task LoadAsync(string fileName) {
      byte[] buf = await fileManager.ReadFileContentAsync(fileName, true);
      string content = System.Text.Encoding.UTF8.GetString(buf);
      JavaScriptSerializer ser = new JavaScriptSerializer();
      // The cast requires the root to be a JSON object; an array or scalar root throws
      // InvalidCastException.
      json = (Dictionary<string, object>)ser.DeserializeObject(content);

      // load variables
      object jsonVarObject = JSONTools.GetObject("vars", json);
      if (jsonVarObject != null) {
        LoadVariables(jsonVarObject as Array);
      }

      // Read after the variables are loaded, so even "type" can come from a variable.
      string setupType = JSONTools.GetString("type", json, variables);
      if (setupType == null) {
        throw new Exception("Loading JSON failed: property type not found");
      }
      // Plain string equality, so the marker must match exactly, including case.
      if (setupType == JSON_TYPE_SETUP_INFO) {
        IsSetupJSON = true;
      } else if (setupType == JSON_TYPE_INSTALLED_DB) {
        //let it be
      } else {
        throw new Exception("Loading JSON failed: unkown value for 'type' property: " + setupType);
      }

      // An SDKVersion is built even from a null string; HasValue is what tells whether a version
      // was found.
      InstallerVersion = new SDKVersion(JSONTools.GetString("version", json, variables));
      if (!InstallerVersion.HasValue) {
        throw new Exception("Loading JSON failed: property version not found");
      }
      ReleaseHash = JSONTools.GetString("release", json, variables);
      if (string.IsNullOrEmpty(ReleaseHash)) {
        throw new Exception("Loading JSON failed: property release not found");
      }
      ReleaseHash = ReleaseHash.ToLower();

      DownloadURI = JSONTools.GetString("config\\downloadSource", json, variables); // empty is allowed!

      // Has to run before the installed-products step, which looks names up in SDKItems.
      ParseSetupItems();

      // Only the installed-products manifest carries config.installedProducts; it must be there,
      // and each listed name must already be parsed from productList, otherwise loading fails.
      if (!IsSetupJSON) {
        Array installedProducts = JSONTools.GetObject("config\\installedProducts", json) as Array;
        if (installedProducts == null) {
          throw new Exception("Loading JSON failed: property config.installedProducts not found");
        }
        SDKItemsInstalled = new List<SDKItem>();
        // Each entry is cast to string and matched by exact, case-sensitive Name equality against
        // the parsed items.
        foreach (String installedItemName in installedProducts) {
          SDKItem installedItem = this.SDKItems.Find(x => x.Name == installedItemName);
          if (installedItem == null) {
            throw new Exception("Loading JSON failed: item " + installedItemName + " is defined as instelld, but productList." + installedItemName + " doesn't exist.");
          }
          SDKItemsInstalled.Add(installedItem);
        }
      }

      if (!selectableItemFound) {
        throw new Exception("Loading JSON failed: no selectable product defined.");
      }
    }

    /// <summary>
    /// Keys of a loaded file that are not modeled here, such as "vars", are not written back; the
    /// written values are the already resolved ones.
    /// </summary>
    public async Task WriteAsync(string fileName) {
      json = new Dictionary<string, object>();
      json.Add("type", IsSetupJSON ? JSON_TYPE_SETUP_INFO : JSON_TYPE_INSTALLED_DB);
      json.Add("version", InstallerVersion.ToString());
      json.Add("release", ReleaseHash);

      Dictionary<string, object> configItem = new Dictionary<string, object>();
      configItem.Add("downloadSource", DownloadURI);

      // Names are kept in productList for order and used as keys in productDetails; Dictionary.Add
      // throws ArgumentException if two items share a name.
      List<string> productList = new List<string>();
      Dictionary<string, object> productDetails = new Dictionary<string, object>();
      foreach (SDKItem item in this.SDKItems) {
        productList.Add(item.Name);
        productDetails.Add(item.Name, SDKItemToJSON(item));
      }

      if (this.SDKItemsInstalled != null) {
        List<string> installedProducts = new List<string>();
        foreach (SDKItem item in this.SDKItemsInstalled) {
          // Items flagged as Visual Studio extensions are left out of installedProducts, so
          // reloading this file gives an installed list without them.
          if (!item.IsVisualStudioExtension) {
            installedProducts.Add(item.Name);
          }
        }
        configItem.Add("installedProducts", installedProducts);
      }

      configItem.Add("productList", productList);

      json.Add("config", configItem);

      json.Add("productDetails", productDetails);

      JavaScriptSerializer serializer = new JavaScriptSerializer();
      String content = serializer.Serialize(json);
      // ConfigureAwait(false) lets the continuation run off the caller's context, so code after
      // the await in this method must not touch UI state.
      await fileManager.WriteFileContentAsync(fileName, content).ConfigureAwait(false);
    }

    /// <summary>
    /// Mirrors ParseProductDetails and GetSDKItemFile: flags are written as the strings "true" or
    /// "false", because the parser compares strings, and optional keys are omitted at their default
    /// so a reload gives the same item.
    /// </summary>
    private Dictionary<string, object> SDKItemToJSON(SDKItem item) {
      // for JSON
      Dictionary<string, object> productItem = new Dictionary<string, object>();

      productItem.Add("displayName", item.DisplayName);

      if (!string.IsNullOrEmpty(item.SDKName)) {
        productItem.Add("sdkName", item.SDKName);
      }

      if (item.IsSelectableItem) {
        productItem.Add("isSelectable", "true"); // optional
      }

      if (!string.IsNullOrEmpty(item.ReleaseID)) {
        productItem.Add("releaseID", item.ReleaseID); // optional
      }

      productItem.Add("version", item.Version.ToString());

      if (item.IsVisualStudioExtension) {
        productItem.Add("isVisualStudioExtension", "true"); // don't attach if false
      }

      // docTitle is written only together with a non-empty docFile.
      if (!string.IsNullOrEmpty(item.DocFile)) {
        productItem.Add("docFile", item.DocFile);
        productItem.Add("docTitle", item.DocTitle);
      }

      // Only "false" is written, matching the parser, which changes SelectByDefault only when it
      // reads "false".
      if (!item.SelectByDefault) {
        productItem.Add("selectByDefault", "false");
      }

      // Dependencies are stored as names; on load ResolveItemDependencies turns them back into
      // item references.
      if (item.Dependencies.Count > 0) {
        List<string> dependList = new List<string>();
        foreach (SDKItem depItem in item.Dependencies) {
          dependList.Add(depItem.Name);
        }

        productItem.Add("dependencies", dependList);
      }

      List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
      foreach (SDKItemFile file in item.Files) {
        Dictionary<string, object> fileItem = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(file.DisplayName)) {
          fileItem.Add("displayName", file.DisplayName);
        }
        fileItem.Add("hash", file.Hash);
        fileItem.Add("name", file.FileName);

        if (!string.IsNullOrEmpty(file.DestPath)) {
          fileItem.Add("dest", file.DestPath);
        }

        fileItem.Add("action", file.ActionStr());

        // Details are written for the files that were read with them, those of Visual Studio
        // extension items; a .vsix file of another item has none.
        if (file.VSIX != null) {
          Dictionary<string, object> vsixDetails = new Dictionary<string, object>();
          vsixDetails.Add("extensionGUID", file.VSIX.ExtensionGUID);
          // "*" is written for a missing bound on either side.
          vsixDetails.Add("minVisualStudioVersion", file.VSIX.HasMinVSVersion ? file.VSIX.VSVersionMin.ToString() : "*");
          vsixDetails.Add("maxVisualStudioVersion", (file.VSIX.VSVersionMax == null || !file.VSIX.VSVersionMax.HasValue) ? "*" : file.VSIX.VSVersionMax.ToString());

          fileItem.Add("vsixDetails", vsixDetails);
        }

        files.Add(fileItem);
      }

      productItem.Add("files", files);
      return productItem;
    }

    private void ParseSetupItems() {
      // Reads the same value LoadAsync already stored, and overwrites DownloadURI only when it is
      // non-empty, so an empty value leaves the earlier one in place.
      string downloadSource = JSONTools.GetString("config\\downloadSource", json, variables);

      if (!string.IsNullOrEmpty(downloadSource)) { // empty is allowed!
        this.DownloadURI = downloadSource;
      }

      // The order of this array sets the order of SDKItems, and every name in it needs a matching
      // key in productDetails.
      Array productList = JSONTools.GetObject("config\\productList", json) as Array;
      if (productList == null || productList.Length == 0) {
        throw new Exception("Loading JSON failed: property config.productList not found or empty");
      }

      // Direct cast, so a productDetails value that is not a JSON object throws
      // InvalidCastException rather than reaching the null check.
      Dictionary<string, object> productDetails = (Dictionary<string, object>)JSONTools.GetObject("productDetails", json);
      if (productDetails == null || productDetails.Count == 0) {
        throw new Exception("Loading JSON failed: property productDetails not found or empty");
      }

      foreach (string productName in productList) {
        SDKItem newItem = ParseProductDetails(productName, productDetails, variables, "");
        if (newItem.IsSelectableItem) {
          selectableItemFound = true;
        }
        this.SDKItems.Add(newItem);
      }

      // we need to resolve dependencies for all selected items, but we allow items to be defined as not selectable
      ResolveItemDependencies(this.SDKItems);
    }


    /// <summary>
    /// Static, so callers can parse a product with their own variables and a filePathPrefix that is
    /// joined onto every file name. A missing displayName or an empty files array throws.
    /// isSelectable is true only when the value, trimmed and lower-cased, is "true": " True " gives
    /// true, while "yes" gives false.
    /// </summary>
    public static SDKItem ParseProductDetails(string name, Dictionary<string, object> products, Dictionary<string, string> variables, string filePathPrefix) {
      if (!products.ContainsKey(name)) {
        throw new Exception("Loading JSON failed: property '" + name + "' not found productDetails object.");
      }

      object productDetailsJSON = products[name];

      string displayName = JSONTools.GetString("displayName", productDetailsJSON, variables);
      if (string.IsNullOrEmpty(displayName)) {
        throw new Exception("Loading JSON failed: property productDetails." + name + ".displayName not found or empty");
      }
      string sdkName = JSONTools.GetString("sdkName", productDetailsJSON, variables); // optional
      string version = JSONTools.GetString("version", productDetailsJSON, variables);

      bool isSelectable = false;
      string isSelectableStr = JSONTools.GetString("isSelectable", productDetailsJSON, variables); // optional
      if (!string.IsNullOrEmpty(isSelectableStr)) {
        isSelectable = isSelectableStr.ToLower().Trim() == "true";
      }

      string releaseID = JSONTools.GetString("releaseID", productDetailsJSON, variables); // optional

      SDKItem newItem = new SDKItem(name, displayName, version, isSelectable, releaseID);

      string isVisualStudioExtensionStr = JSONTools.GetString("isVisualStudioExtension", productDetailsJSON, variables); // optional
      // Needs to be set before the files are parsed, because GetSDKItemFile decides from it
      // whether vsixDetails or dest is required.
      newItem.IsVisualStudioExtension = !string.IsNullOrEmpty(isVisualStudioExtensionStr) && isVisualStudioExtensionStr.ToLower().Trim() == "true";

      newItem.DocFile = JSONTools.GetString("docFile", productDetailsJSON, variables); // optional
      newItem.DocTitle = JSONTools.GetString("docTitle", productDetailsJSON, variables); // optional

      if (!string.IsNullOrEmpty(sdkName)) {
        newItem.SDKName = sdkName;
      }

      // Only the raw names are stored here; linking them to items is left to
      // ResolveItemDependencies.
      newItem.DependencySDKItemNames = JSONTools.GetObject("dependencies", productDetailsJSON) as Array; // optional

      // Only a value equal to "false" (after trim and lower-casing) changes the item; any other
      // value leaves SDKItem's default in place.
      string selectByDefaultStr = JSONTools.GetString("selectByDefault", productDetailsJSON, variables); // optional
      if (!string.IsNullOrEmpty(selectByDefaultStr)) {
        if (selectByDefaultStr.ToLower().Trim() == "false") {
          newItem.SelectByDefault = false;
        }
      }

      Array files = JSONTools.GetObject("files", productDetailsJSON) as Array;
      if (files == null || files.Length == 0) {
        throw new Exception("Loading JSON failed: property productDetails." + name + ".files not found or empty");
      }

      foreach (object fileJSON in files) {
        newItem.Files.Add(GetSDKItemFile(fileJSON, newItem, variables, filePathPrefix));
      }

      return newItem;
    }

    /// <summary>
    /// The hash is lower-cased, and a missing action is inferred from the extension. Items flagged
    /// as Visual Studio extensions must give vsixDetails with an extensionGUID, while all other
    /// items must give dest. Example: a non-extension item with file "tools.zip", no action and
    /// dest "bin" gets UNZIP; the same file without dest throws.
    /// </summary>
    public static SDKItemFile GetSDKItemFile(object fileJSON, SDKItem item, Dictionary<string, string> variables, string filePathPrefix) {
      string displayName = JSONTools.GetString("displayName", fileJSON, variables); // optional

      string hash = JSONTools.GetString("hash", fileJSON, variables);
      if (string.IsNullOrEmpty(hash)) {
        throw new Exception("Loading JSON failed: property productDetails." + item.Name + ".files.hash not found or empty");
      }
      hash = hash.ToLower();

      string fileName = JSONTools.GetString("name", fileJSON, variables);
      if (string.IsNullOrEmpty(fileName)) {
        throw new Exception("Loading JSON failed: property productDetails." + item.Name + ".files.name not found or empty");
      }

      string destPath = JSONTools.GetString("dest", fileJSON, variables); // optional only if action is vsixSetup

      SDKItemFile.Actions action = StringToFileAction(JSONTools.GetString("action", fileJSON, variables), fileName);

      SDKItemFile.VSIXDetails vsix = null;
      if (item.IsVisualStudioExtension) {
        Dictionary<string, object> vsixSetup = JSONTools.GetObject("vsixDetails", fileJSON) as Dictionary<string, object>;

        if (vsixSetup == null) {
          throw new Exception("Loading JSON failed: property productDetails." + item.Name + ".files.vsixDetails not found for item that is defined as vsix file.");
        }
        string extensionGUID = JSONTools.GetString("extensionGUID", vsixSetup, variables);
        if (string.IsNullOrEmpty(extensionGUID)) {
          throw new Exception("Loading JSON failed: property productDetails." + item.Name + ".files.vsixDetails.id not found or empty");
        }
        SDKVersion minVisualStudioVersion = new SDKVersion(JSONTools.GetString("minVisualStudioVersion", vsixSetup, variables));
        SDKVersion maxVisualStudioVersion = new SDKVersion(JSONTools.GetString("maxVisualStudioVersion", vsixSetup, variables));

        vsix = new SDKItemFile.VSIXDetails(extensionGUID, minVisualStudioVersion, maxVisualStudioVersion);
      } else if (string.IsNullOrEmpty(destPath)) {
        throw new Exception("Loading JSON failed: property productDetails." + item.Name + ".files.dest not found or empty");
      }

      // The prefix is applied after validation, so the "name" check sees the bare name. With
      // prefix "pkg" and name "a.zip", Path.Combine gives "pkg\a.zip" on Windows, and a rooted
      // name is returned unchanged.
      if (!string.IsNullOrEmpty(filePathPrefix)) {
        fileName = Path.Combine(filePathPrefix, fileName);
      }

      return new SDKItemFile(displayName, fileName, destPath, action, hash, vsix);
    }

    /// <summary>
    /// With no action given, the file extension decides: ".zip" gives unzip, ".vsix" gives
    /// vsixSetup, and anything else, including no extension, gives copy. Explicit values are
    /// trimmed and lower-cased, so "VsixSetup" matches "vsixsetup"; any other string throws.
    /// </summary>
    public static SDKItemFile.Actions StringToFileAction(string action, string fileName) {
      if (action == null) {
        String ext = Path.GetExtension(fileName).ToLower();
        if (ext == ".zip") {
          action = "unzip";
        } else if (ext == ".vsix") {
          action = "vsixSetup";
        } else {
          action = "copy";
        }
      }
      action = action.Trim().ToLower();
      switch (action) {
        case "copy":
          return SDKItemFile.Actions.COPY;
        case "unzip":
          return SDKItemFile.Actions.UNZIP;
        case "vsixsetup":
          return SDKItemFile.Actions.VSIX_SETUP;
        default:
          throw new Exception("Unkown action string for SDKItemFile: '" + action + "'");
      }
    }

    /// <summary>
    /// Dependency names are looked up only inside the given list, so a name that is not in it
    /// throws, even if the product exists elsewhere. A name already linked to the item is not added
    /// a second time. Each lookup is a linear Find, and every dependency entry is cast to string.
    /// </summary>
    public static void ResolveItemDependencies(List<SDKItem> selectedItems) {
      foreach (SDKItem item in selectedItems) {
        if (item.DependencySDKItemNames != null) {
          foreach (String dependItemName in item.DependencySDKItemNames) {
            SDKItem dependItem = selectedItems.Find(x => x.Name == dependItemName);
            if (dependItem == null) {
              throw new Exception("ERROR: Item " + dependItemName + " is defined as dependency for " + item.Name + ", but doesn't exist in JSON file.");
            }
            if (item.Dependencies.Find(x => x.Name == dependItem.Name) == null) { // don't add item twice
              item.Dependencies.Add(dependItem);
            }
          }
        }
      }
    }

    /// <summary>
    /// Type markers that LoadAsync compares against "type" and WriteAsync writes back, chosen by
    /// IsSetupJSON.
    /// </summary>
    public static string JSON_TYPE_SETUP_INFO = "belroMex";
    public static string JSON_TYPE_INSTALLED_DB = "obreRexInstalledDB";
  }
}
