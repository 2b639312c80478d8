/*
 * Handles the file work of an installer: reading, downloading, writing, copying, unzipping and
 * deleting files, and running external programs such as the VSIX installer. Reads, downloads and
 * copy sources resolve against LocalDir and DownloadURI, which Init sets, while writes, unzips,
 * copy targets and directory removal resolve against InstallDir. Most operations first set
 * LastResult to ERROR and set the success value only at the end, so a thrown exception leaves
 * ERROR, or NOT_FOUND for a missing file or a 404. Progress and log text go out through the
 * OnProgress and OnWriteLog events, and Close removes LocalDir only when Init had to create it.
 * JSONTools walks nested dictionaries by backslash-separated paths and substitutes ${name}
 * variables.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;

namespace obreRex {
	public class FileManager {
		/// <summary>
		/// Values stored in LastResult, which callers can inspect after an operation throws to tell
		/// a missing file from other failures.
		/// </summary>
		public enum FileOperationResult { NONE, NOT_FOUND, READ, WRITTEN, DOWNLOADED, DELETED, ERROR }
		public delegate void WriteLogEventHandler(String msg);
		public event WriteLogEventHandler OnWriteLog;
		/// <summary>
		/// When true, ReadFileContentAsync fetches a file missing from LocalDir instead of throwing
		/// with NOT_FOUND.
		/// </summary>
		public bool AutoDownloadFiles { get; set; } = true;

		/// <summary>
		/// Carries a percentage from 0 to 100; download progress also passes the name of the file
		/// being fetched.
		/// </summary>
		public delegate void Progress(int progress, string detail = "");
		public event Progress OnProgress;

		/// <summary>
		/// Base directory for every write-side path: written files, unzip targets, copy targets,
		/// removed directories, created paths and the saved favicon.
		/// </summary>
		public string InstallDir { get; set; } = "C:\\pelvovo\\sdk";
		/// <summary>
		/// Base directory for reads, download targets, zip sources, relative copy sources and
		/// directory listings.
		/// </summary>
		public string LocalDir { get; set; }
		public String DownloadURI { get; set; }

		const int FILE_COPY_BUFFER_SIZE = 65536; // 64k
		public FileOperationResult LastResult;
		/// <summary>
		/// Set just before each download and read by OnDownloadProgress, so progress events name
		/// the file in flight.
		/// </summary>
		private String curProcessingFile = "";
		/// <summary>
		/// True only when Init created LocalDir from tempDir; Close then deletes that directory
		/// recursively.
		/// </summary>
		bool deleteLocalDirOnExit;

		public FileManager() {
		}

		/// <summary>
		/// A trailing slash is trimmed because later URIs are built as DownloadURI + "/" + name, so
		/// "base/" plus "a.zip" gives "base/a.zip" with one separator.
		/// </summary>
		public void Init(string downloadURI, string localDir, string tempDir) {
			DownloadURI = downloadURI;
			if (DownloadURI.EndsWith("/")) DownloadURI = DownloadURI.Substring(0, DownloadURI.Length - 1);

			if (String.IsNullOrEmpty(localDir)) {
				LocalDir = tempDir;
				Directory.CreateDirectory(LocalDir);
				deleteLocalDirOnExit = true;
			} else {
				LocalDir = localDir;
			}

			OnWriteLog?.Invoke("FileManager initialized (DownloadURI: " + DownloadURI + ", LocalDir: " + LocalDir);
		}

		/// <summary>
		/// Returns the whole content of LocalDir/fileName; a missing file is either downloaded to
		/// disk and then read, or with directWebRead fetched into memory without being saved.
		/// </summary>
		public async Task<byte[]> ReadFileContentAsync(string fileName, bool directWebRead = false) {
			var fn = Path.Combine(LocalDir, fileName);
			OnWriteLog?.Invoke("Reading file " + fn);

			if (!File.Exists(fn)) {
				if (!AutoDownloadFiles) {
					LastResult = FileOperationResult.NOT_FOUND;
					throw new Exception("ERROR: File '" + fileName + "' doesn't exist.");
				}

				OnWriteLog?.Invoke("    NOTE: File does't exist and will be downloaded.");
				if (directWebRead) return await ReadFileFromWebSourceAsync(fileName); // do not save content as a file
				// The file is saved to LocalDir/fileName.
				await DownloadFileAsync(fileName);
			}

			// On the directWebRead path LastResult comes from ReadFileFromWebSourceAsync instead;
			// from here an open failure or empty file leaves ERROR.
			LastResult = FileOperationResult.ERROR;

			long fileSize;
			byte[] data;
			using (var fs = new FileStream(fn, FileMode.Open, FileAccess.Read)) {
				fileSize = fs.Length;

				// An empty file counts as a failure rather than being returned as a zero-length
				// array.
				if (fileSize == 0) {
					throw new Exception("Failed to load " + fileName + ": The file has no content.");
				}

				data = new byte[fileSize];
				await fs.ReadAsync(data, 0, (int)fileSize).ConfigureAwait(false);
			}

			LastResult = FileOperationResult.READ;
			OnWriteLog?.Invoke(String.Format("  File loaded - {0} bytes read.", fileSize));
			return data;
		}

		public async Task WriteFileContentAsync(string fileName, string data) {
			LastResult = FileOperationResult.ERROR;
			fileName = Path.Combine(InstallDir, fileName);
			OnWriteLog?.Invoke("Writing file " + fileName + ".");

			// Deleting first matters because FileMode.OpenOrCreate does not truncate, so a longer
			// old file would keep its trailing bytes; the parent directory is not created here.
			if (File.Exists(fileName)) {
				OnWriteLog?.Invoke("    NOTE: File already exists - old file will be deleted.");
				File.Delete(fileName);
			}

			// Encoding.UTF8.GetBytes emits no byte order mark, so the file holds only the encoded
			// text.
			byte[] byteData = System.Text.Encoding.UTF8.GetBytes(data);
			using (var fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write)) {
				await fs.WriteAsync(byteData, 0, byteData.Length);
			}

			OnWriteLog?.Invoke(String.Format("    Writing file completed - {0} bytes written.", byteData.Length));
			LastResult = FileOperationResult.WRITTEN;
		}

		/// <summary>
		/// Downloads DownloadURI/fileName to destFile, defaulting to LocalDir/fileName, and returns
		/// the path written.
		/// </summary>
		public async Task<String> DownloadFileAsync(string fileName, string destFile = "") {
			LastResult = FileOperationResult.ERROR;

			try {
				WebClient client = new WebClient();
				client.DownloadProgressChanged += OnDownloadProgress;

				if (String.IsNullOrEmpty(destFile)) {
					destFile = Path.Combine(LocalDir, fileName);
				}

				var uri = new Uri(DownloadURI + "/" + fileName);
				curProcessingFile = fileName;
				OnWriteLog?.Invoke(String.Format("Downloading {0} ({1} --> {2})", fileName, uri, destFile));
				// ConfigureAwait(true) resumes on the captured context, so code after the await
				// runs back on the caller's context.
				await client.DownloadFileTaskAsync(uri, destFile).ConfigureAwait(true);
				LastResult = FileOperationResult.DOWNLOADED;
			} catch (Exception exc) {
				// A 404 response switches LastResult to NOT_FOUND; any failure is rethrown as a
				// new Exception carrying the original message.
				if (exc is WebException) {
					var webException = exc as WebException;
					if (webException.Response != null) {
						var response = webException.Response as HttpWebResponse;
						if (response.StatusCode == HttpStatusCode.NotFound) LastResult = FileOperationResult.NOT_FOUND;
					}
				}

				throw new Exception("Failed to download file '" + fileName + ": " + exc.Message);
			}

			return destFile;
		}

		/// <summary>
		/// Runs on a thread-pool thread; a missing InstallDir/path returns quietly with NOT_FOUND
		/// rather than throwing.
		/// </summary>
		public async Task RemoveDirectoryAsync(string path) {
			await Task.Run(() => {
				LastResult = FileOperationResult.NOT_FOUND;
				path = Path.Combine(InstallDir, path);
				if (!Directory.Exists(path)) return;

				OnWriteLog?.Invoke("Removing directory " + path + ".");

				LastResult = FileOperationResult.ERROR;
				int filesProcessed = 0;
				// Files are deleted one by one only to report progress; the recursive
				// Directory.Delete afterwards removes the emptied subdirectories.
				string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
				int lastProgress = 0;
				OnProgress?.Invoke(lastProgress);
				foreach (var file in files) {
					// Computed before the increment, so 4 files report 25, 50 and 75 (0 was
					// already sent above), and the 100 comes after the loop.
					int percent = (int)(100.0 / files.Length * filesProcessed);
					if (percent > 100) percent = 100;
					if (percent != lastProgress) {
						lastProgress = percent;
						OnProgress?.Invoke(percent);
					}
					filesProcessed++;
					File.Delete(file);
				}

				Directory.Delete(path, true);

				OnProgress?.Invoke(100);
				System.Threading.Thread.Sleep(500);
				LastResult = FileOperationResult.DELETED;
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Extracts every entry of LocalDir/fileName into InstallDir/destPath, overwriting existing
		/// files.
		/// </summary>
		public async Task UnzipFileAsync(string fileName, string destPath) {
			int progress = 0;
			int filesProcessed = 0;
			LastResult = FileOperationResult.ERROR;

			destPath = Path.Combine(InstallDir, destPath);
			OnWriteLog?.Invoke("Decompressing file " + fileName + " to " + destPath + ".");

			Directory.CreateDirectory(destPath);
			using (var zipFile = ZipFile.OpenRead(Path.Combine(LocalDir, fileName))) {
				// The trailing separator keeps the prefix check exact, so with destination "sdk"
				// an entry resolving into a sibling "sdk2" does not match.
				string baseDir = Path.GetFullPath(destPath);
				if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;

				if (zipFile.Entries.Count > 0) {
					foreach (var curEntry in zipFile.Entries) {
						// Progress is taken before each entry, so the last report is below 100 and
						// nothing reports 100 afterwards.
						progress = (int)(100.0 / zipFile.Entries.Count * filesProcessed);
						string curEntryName = curEntry.FullName;

						// An empty name becomes ".\", which resolves to the destination itself
						// with a trailing separator and is handled as a directory.
						if (string.IsNullOrEmpty(curEntryName)) curEntryName = @".\";

						OnProgress?.Invoke(progress);
						var outFileName = Path.GetFullPath(Path.Combine(destPath, curEntryName));
						// An entry such as "..\x.dll" that resolves outside the destination aborts
						// the whole extraction; files already extracted stay in place.
						if (!outFileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
							throw new Exception("Failed to decompress " + fileName + ": entry '" + curEntry.FullName + "' lies outside of " + destPath + ".");
						}
						// For a directory entry ending in a separator, GetDirectoryName yields the
						// directory itself, so it is created here.
						Directory.CreateDirectory(Path.GetDirectoryName(outFileName));

						// Only names without a trailing separator are files; directory entries
						// need nothing beyond the CreateDirectory call above.
						if (!outFileName.EndsWith("\\") && !outFileName.EndsWith("/")) { // curEntry is a file (not a directory name)
							OnWriteLog?.Invoke("    Extracting " + curEntry.Name + " --> " + outFileName);
							await Task.Run(() => {
								curEntry.ExtractToFile(outFileName, true);
							}).ConfigureAwait(false);
						}

						filesProcessed++;
					}
				}
			}

			OnWriteLog?.Invoke("    File decompressing done.");
			System.Threading.Thread.Sleep(500);
			LastResult = FileOperationResult.WRITTEN;
		}

		/// <summary>
		/// Writes the favicon resource to InstallDir/outFile; FileMode.Create replaces an existing
		/// file.
		/// </summary>
		public void SaveFavicon(string outFile) {
			LastResult = FileOperationResult.ERROR;

			using (FileStream oS = new FileStream(Path.Combine(InstallDir, outFile), FileMode.Create)) {
				belroMex.Properties.Resources.favicon.Save(oS);
			}
			LastResult = FileOperationResult.WRITTEN;
		}

		/// <summary>
		/// Takes paths as given, not resolved against any base directory, creates the target
		/// directory and copies in 64 KB chunks.
		/// </summary>
		public async Task DirectCopyFileAsync(string srcFile, string destFile, bool noProgress = false) {
			LastResult = FileOperationResult.ERROR;
			OnWriteLog?.Invoke("Copying " + srcFile + " --> " + destFile + ".");
			Directory.CreateDirectory(Path.GetDirectoryName(destFile));
			byte[] buf = new byte[FILE_COPY_BUFFER_SIZE];

			using (var inFile = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
			using (var outFile = new FileStream(destFile, FileMode.Create)) { // overwrites existing files
				int progress = 0;
				long fileSize = inFile.Length;
				long bytesWritten = 0;
				int nBytesRead;

				while ((nBytesRead = await inFile.ReadAsync(buf, 0, FILE_COPY_BUFFER_SIZE).ConfigureAwait(false)) > 0) {
					await outFile.WriteAsync(buf, 0, nBytesRead).ConfigureAwait(false);
					bytesWritten += nBytesRead;
					// With a 200,000-byte file, the first 65,536-byte chunk gives (int)32.768 =
					// 32; an empty file never enters the loop, so no zero division occurs.
					int newProgress = (int)(100.0 / fileSize * bytesWritten);

					if (newProgress != progress) {
						progress = newProgress;
						// With noProgress the percentage is still tracked but no event is raised.
						if (!noProgress) OnProgress?.Invoke(progress);
					}
				}
			}

			LastResult = FileOperationResult.WRITTEN;
		}

		/// <summary>
		/// Copies into InstallDir/destPath; a relative fileName such as "lib\a.dll" keeps its
		/// subpath under the target, an absolute one keeps only the file name.
		/// </summary>
		public async Task CopyFileAsync(string fileName, string destPath, bool noProgress = false) {
			destPath = Path.Combine(InstallDir, destPath);
			Directory.CreateDirectory(destPath);
			String outFile, inFile;

			// Only a drive-letter form counts as absolute, e.g. "D:\sdk\a.zip" is read from there
			// and copied to destPath\a.zip.
			if (fileName.Length > 2 && fileName[1] == ':') {	// this is an absolute path (e.g. x:/)
				string fname = Path.GetFileName(fileName);
				outFile = Path.Combine(destPath, fname);
				inFile = fileName;
			} else {
				outFile = Path.Combine(destPath, fileName);
				inFile = Path.Combine(LocalDir, fileName);
			}

			await DirectCopyFileAsync(inFile, outFile, noProgress).ConfigureAwait(false);
		}

		public void CreatePathIfNotExist(string pathName) {
			pathName = Path.Combine(InstallDir, pathName);
			Directory.CreateDirectory(pathName);
		}

		/// <summary>
		/// Checks LocalDir, not InstallDir.
		/// </summary>
		public bool FileExists(string fileName) {
			fileName = Path.Combine(LocalDir, fileName);
			return File.Exists(fileName);
		}

		/// <summary>
		/// Throws when the file is absent from LocalDir; otherwise stores its full path in
		/// file.LocalFile.
		/// </summary>
		public void CheckOfflineFile(calneRen.SDKItemFile file) {
			string sourceFile = Path.Combine(LocalDir, file.FileName);
			if (!File.Exists(sourceFile)) throw new Exception("File '" + file.FileName + "' does not exists in local offline installation dir '" + LocalDir + "'");
			file.LocalFile = sourceFile;
		}

		/// <summary>
		/// Runs vsixinstaller.exe from the VSPath directory quietly with /admin; any stderr text
		/// counts as failure before the exit code is checked.
		/// </summary>
		public async Task InstallVSIXAsync(calneRen.SDKExtensionInstallation vsix, string logFile) {
			string vsixArgs = "/admin /quiet /logFile:\"" + logFile + "\" /instanceids:" + vsix.VSInstanceID + " \"" + vsix.vsixFile.LocalFile + "\"";
			var res = await ExecAsync(Path.Combine(vsix.VSPath, "vsixinstaller.exe"), vsixArgs, true, OnWriteLog).ConfigureAwait(false);

			if (!String.IsNullOrEmpty(res.StdErr)) {
				throw new Exception(String.Format("Installing Visual Studio Extension failed (exit code {0}): {1}", res.ExitCode, res.StdErr));
			} else if (res.ExitCode != 0) {
				// Known exit codes are named through VSIXErrMsg, with stdout appended when
				// present.
				throw new Exception(String.Format("VSIX Installer returned with error code {0} ({1}{2})", res.ExitCode, VSIXErrMsg(res.ExitCode), String.IsNullOrEmpty(res.StdOut) ? "" : ", " + res.StdOut));
			}
		}

		public async Task UninstallVSIXAsync(calneRen.SDKExtensionInstallation vsix, string logFile) {
			// The extension is identified by InstalledExtensionID; a nonzero exit code is reported
			// without the VSIXErrMsg lookup.
			string vsixArgs = "/admin /quiet /logFile:\"" + logFile + "\" /uninstall:" + vsix.InstalledExtensionID + " /instanceids:" + vsix.VSInstanceID;
			var res = await ExecAsync(Path.Combine(vsix.VSPath, "vsixinstaller.exe"), vsixArgs, true, OnWriteLog).ConfigureAwait(false);

			if (!String.IsNullOrEmpty(res.StdErr)) {
				throw new Exception(String.Format("Uninstalling Visual Studio Extension failed (exit code {0}): {1}", res.ExitCode, res.StdErr));
			} else if (res.ExitCode != 0) {
				throw new Exception("VSIX Installer returned with error code " + res.ExitCode + (String.IsNullOrEmpty(res.StdOut) ? "" : ", " + res.StdOut));
			}
		}

		/// <summary>
		/// Starts appName without the shell and with no window; with waitForExit false it returns
		/// at once with ExitCode 0 and empty StdOut and StdErr.
		/// </summary>
		public static async Task<ExecResult> ExecAsync(string appName, string args, bool waitForExit = true, WriteLogEventHandler logWriteEvent = null) {
			logWriteEvent?.Invoke("Executing " + appName + " " + args);

			var res = new ExecResult();

			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = appName;
			info.Arguments = args;
			info.CreateNoWindow = true;
			info.WindowStyle = ProcessWindowStyle.Hidden;
			info.RedirectStandardError = true;
			info.RedirectStandardOutput = true;
			info.UseShellExecute = false;

			using (var p = Process.Start(info)) {
				if (waitForExit) {
					// Both pipes are read at once, so a child that fills one of them never blocks.
					var stdErr = p.StandardError.ReadToEndAsync();
					res.StdOut = await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
					res.StdErr = await stdErr.ConfigureAwait(false);
					// Waiting after both streams have ended makes ExitCode available on the next
					// line.
					p.WaitForExit();
					res.ExitCode = p.ExitCode;
				}
			}

			return res;
		}

		/// <summary>
		/// Lists files under basePath\path recursively as paths relative to basePath: "C:\dl" plus
		/// "lib" turns "C:\dl\lib\a.dll" into "lib\a.dll"; the +1 skips the separator, so basePath
		/// must not end in one.
		/// </summary>
		public List<String> GetDirectoryList(string basePath, string path) {
			var fullPath = Path.Combine(basePath, path);
			string[] files = Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories);
			var lstFiles = new List<String>();
			int baseLen = basePath.Length + 1;

			foreach (var file in files) {
				string outFile = file.Substring(baseLen);
				lstFiles.Add(outFile);
			}

			return lstFiles;
		}
		public List<String> GetDirectoryList(string path) { return GetDirectoryList(LocalDir, path); }

		/// <summary>
		/// Deletes LocalDir only when Init created it from tempDir; a caller-supplied LocalDir is
		/// left alone.
		/// </summary>
		public void Close() {
			if (deleteLocalDirOnExit) Directory.Delete(LocalDir, true);
		}

		/// <summary>
		/// Sets the directory, its files and every subdirectory, depth-first, to
		/// FileAttributes.Normal, which clears all attributes, not only read-only.
		/// </summary>
		public static void RemoveReadonlyFlagsRecursive(string targetDir) {
			File.SetAttributes(targetDir, FileAttributes.Normal);

			string[] files = Directory.GetFiles(targetDir);
			string[] dirs = Directory.GetDirectories(targetDir);

			foreach (string f in files) {
				File.SetAttributes(f, FileAttributes.Normal);
			}

			foreach (string d in dirs) {
				RemoveReadonlyFlagsRecursive(d);
			}
		}

		/// <summary>
		/// Forwards the WebClient percentage together with the file currently being downloaded.
		/// </summary>
		void OnDownloadProgress(object sender, DownloadProgressChangedEventArgs e) {
			OnProgress?.Invoke(e.ProgressPercentage, curProcessingFile);
		}

		/// <summary>
		/// Downloads DownloadURI/fileName into memory only; a 404 sets NOT_FOUND, other failures
		/// leave ERROR.
		/// </summary>
		async Task<byte[]> ReadFileFromWebSourceAsync(string fileName, bool indentLog = false) {
			LastResult = FileOperationResult.ERROR;
			byte[] data = null;

			WebClient client = new WebClient();
			client.DownloadProgressChanged += OnDownloadProgress;
			var addr = new Uri(DownloadURI + "/" + fileName);
			curProcessingFile = fileName;
			OnWriteLog?.Invoke("    Downloading " + addr.ToString());

			try {
				data = await client.DownloadDataTaskAsync(addr);
			} catch (Exception exc) {
				if (exc is WebException) {
					var webException = exc as WebException;
					if (webException.Response != null) {
						var response = webException.Response as HttpWebResponse;
						if (response.StatusCode == HttpStatusCode.NotFound) LastResult = FileOperationResult.NOT_FOUND;
					}
				}

				throw new Exception(String.Format("Failed to download '{0}': {1}", addr, exc.Message));
			}

			// An empty response is a failure, matching how ReadFileContentAsync treats an empty
			// local file.
			if (data == null || data.Length == 0) {
				throw new Exception(String.Format("Failed to load '{0}': file has no content.", addr));
			}

			LastResult = FileOperationResult.DOWNLOADED;
			return data;
		}

		/// <summary>
		/// Maps VSIX installer exit codes 2001 to 2005 to exception names; any other code gets a
		/// placeholder text.
		/// </summary>
		private string VSIXErrMsg(int errCode) {
			switch (errCode) {
			case 2001: return "InvalidCommandLineException";
			case 2002: return "InvalidLicenseException";
			case 2003: return "NoApplicableSKUsException";
			case 2004: return "BlockingProcessesException";
			case 2005: return "UserCancelledException";
			default: return "<unkown error>";
			}
		}

		/// <summary>
		/// StdOut and StdErr start as empty strings, so the callers' IsNullOrEmpty checks also hold
		/// when the process was not waited for.
		/// </summary>
		public class ExecResult {
			public int ExitCode;
			public String StdOut = "", StdErr = "";
		}
	}
	#region JSON Tools
	/// <summary>
	/// Works on parsed JSON held as nested Dictionary&lt;String, object&gt; values.
	/// </summary>
	class JSONTools {
		/// <summary>
		/// Resolves a path like "\sdk\name" one segment per recursive call: with {sdk:{name:"x"}}
		/// it returns "x"; an empty path returns start, and a missing key or a non-dictionary node
		/// returns null, the latter through the caught exception.
		/// </summary>
		public static object GetObject(string objectPath, object start) {
			if (objectPath.Length > 1 && objectPath[0] == '\\') objectPath = objectPath.Remove(0, 1);
			if (!String.IsNullOrEmpty(objectPath)) {
				int sepPos = objectPath.IndexOf('\\');
				if (sepPos == -1) sepPos = objectPath.Length;
				var lookFor = objectPath.Substring(0, sepPos);
				objectPath = (objectPath.Length == sepPos) ? "" : objectPath.Remove(0, sepPos + 1);
				try {
					var dic = start as Dictionary<String, object>;
					if (dic.ContainsKey(lookFor)) {
						start = GetObject(objectPath, dic[lookFor]);
					} else {
						start = null;
					}
				} catch {
					start = null;
				}
			}

			return start;
		}

		/// <summary>
		/// Replaces ${name} occurrences left to right until none remain; names are lowercased
		/// before lookup, so keys must be lowercase, e.g. "${Root}\bin" with root = "C:\sdk" gives
		/// "C:\sdk\bin".
		/// </summary>
		public static string ResolveVariable(string data, Dictionary<String, String> variables) {
			while (true) {
				int varStart = data.IndexOf("${");
				if (varStart == -1) return data;
				int varEnd = data.IndexOf("}", varStart);
				if (varEnd == -1) throw new Exception("JSON Error: parsing string '" + data + "' for variables failed - missing closing '}'.");
				string variable = data.Substring(varStart + 2, varEnd - varStart - 2).ToLower();
				if (!variables.ContainsKey(variable)) throw new Exception("JSON error: Resolving variable ${" + variable + "} failed - variabled not defined.");
				// The search restarts from the beginning, so a substituted value that itself
				// contains ${...} is expanded too.
				data = data.Substring(0, varStart) + variables[variable] + data.Substring(varEnd + 1);
			}
		}
		/// <summary>
		/// Returns null when the path is missing or the value is not a string; variables are
		/// substituted only when a dictionary is passed.
		/// </summary>
		public static string GetString(string objectPath, object json, Dictionary<string, string> variables = null) {
			var res = GetObject(objectPath, json) as string;
			if ((res != null) && (variables != null)) res = ResolveVariable(res, variables);
			return res;
		}
	}
	#endregion
}
