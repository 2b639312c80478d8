/*
 * Helpers shared by the test classes. TestDirs makes temporary folders, file URIs and zips, and
 * finds the stubs folder. Core builds InstallerCore instances and invokes their non-public Init
 * steps by name. It also reads the log and handles the 32-bit HKLM key. CloseBoxes keeps modal
 * boxes from blocking a test, and WebServer serves a folder over loopback HTTP.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry key, PELVOVO-SDK and the message boxes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace belroMex.Tests
{
    static class TestDirs
    {
        public static string New()
        {
            // The GUID "N" format gives 32 hex digits without dashes, so each call gets its own
            // folder under one shared test root.
            string dir = Path.Combine(Path.GetTempPath(), "belroMexTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Uri(string dir) { return new Uri(dir).AbsoluteUri; }

        /// <summary>Writes a zip whose entries are given as name, content pairs.</summary>
        public static void Zip(string file, params string[] entries)
        {
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // The loop steps by two, reading entries[i] as the entry name and entries[i + 1]
                // as its content.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
                }
            }
        }

        public static string Stubs
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "vsixinstaller.exe"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs");
            }
        }
    }

    static class Core
    {
        /// <summary>
        /// These steps run in this order when New is given none. A later step can depend on an
        /// earlier one, for example CheckVersions on the lists ReadJSON loaded.
        /// </summary>
        public static readonly string[] InitSteps = { "ReadRegistry", "ReadJSON", "ReadEnvironment", "CheckInstalledItems", "CheckVSExtension", "CheckVersions" };

        /// <summary>
        /// sdkBuild lets a test offer a different SDK build than the one written into build.txt.
        /// </summary>
        public static string ProductList(string sdkBuild = "132628")
        {
            return "{\"product\":\"belroMex\",\"version\":\"0.0.0.1\",\"products\":{\"app-platform-libs\":[\"7\",\"8\"],\"arm-compiler\":[\"7.2.0\"]," +
                   "\"x64-compiler\":[\"7.2.0\"],\"sdk-13r1\":[\"" + sdkBuild + "\"],\"VSExtension\":\"13.0.2628.0\"}}";
        }

        /// <summary>An InstallerCore that reads its product list from webDir, with the given Init steps run in Init's order.</summary>
        public static InstallerCore New(string webDir, params string[] steps)
        {
            var core = new InstallerCore() { InstallerWebPath = TestDirs.Uri(webDir) };
            Run(core, steps.Length == 0 ? InitSteps : steps);
            return core;
        }

        public static void Run(InstallerCore core, params string[] steps)
        {
            foreach (string step in steps)
            {
                // Invoke wraps any thrown exception in TargetInvocationException. Rethrowing the
                // inner one through ExceptionDispatchInfo keeps its type and stack, which
                // Assert.Throws<Exception> needs because it matches the exact type.
                try { typeof(InstallerCore).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(core, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }

        public static string Log(InstallerCore core) { return File.ReadAllText(core.LogFile); }

        public static RegistryKey Key(bool create = false)
        {
            // The Registry32 view makes the key land under WOW6432Node on 64-bit Windows, whatever
            // the bitness of the test process.
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            return create ? hklm.CreateSubKey("Software\\pelvovo\\obreRex") : hklm.OpenSubKey("Software\\pelvovo\\obreRex");
        }

        public static void DeleteKey()
        {
            // Passing false makes deleting an absent key a no-op instead of an error.
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree("Software\\pelvovo\\obreRex", false);
        }

        /// <summary>Runs f while a timer closes every open form, so a message box that f shows does not block.</summary>
        public static T CloseBoxes<T>(Func<T> f, Action<Form> seen = null)
        {
            // This Windows Forms timer ticks through the message loop, and a modal MessageBox
            // pumps that loop, so the tick runs while f is still blocked. The forms are copied
            // with ToList because closing them changes Application.OpenForms.
            var timer = new Timer() { Interval = 300 };
            timer.Tick += (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) { seen?.Invoke(form); form.Close(); } };
            timer.Start();
            try { return f(); } finally { timer.Stop(); timer.Dispose(); }
        }
    }

    /// <summary>Serves the files of one folder on 127.0.0.1, with 404 for what it lacks.</summary>
    sealed class WebServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Uri { get; }

        public WebServer(string dir)
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped right away so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Uri + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Dispose closes the listener, and the catch ends
                    // the serving loop.
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    string file = Path.Combine(dir, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() { listener.Close(); }
    }
}
