/*
 * Sets up a temporary copy of the example desktop for each test and runs WinHelper.exe under mono
 * against that copy. The runner passes the copy's folder and the helper folder to the process
 * through environment variables, and captures its exit code, stdout and stderr. Ok and Fails check
 * the strict output rules: success means exit 0, empty stderr and JSON on stdout, while failure
 * means exit 1, empty stdout and a prefixed reason. Test parallelization is switched off for the
 * whole assembly, so helper runs never overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinHelper.Tests
{
    /// <summary>
    /// A temporary copy of the example desktop in stubs/desktop, and WinHelper.exe run on it under
    /// mono with the stand-in libraries beside it.
    /// </summary>
    internal sealed class Desktop : IDisposable
    {
        /// <summary>
        /// Window handles of the example desktop's windows, in the order the windows command lists
        /// them on an untouched copy.
        /// </summary>
        public const long Settings = 131072;
        public const long Terminal = 131076;
        public const long Notes = 131086;
        public const long Mail = 131088;

        /// <summary>
        /// Folder paths are read from assembly metadata written into the test assembly, and Single
        /// throws at type initialization if a key is missing or repeated.
        /// </summary>
        public static readonly string StubsFolder = Metadata("StubsFolder");
        private static readonly string HelperFolder = Metadata("HelperFolder");

        /// <summary>
        /// Each instance gets its own folder, named with a 32-digit hex Guid with no dashes, so a
        /// run never sees changes left over from an earlier one.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "win-helper-test-" + Guid.NewGuid().ToString("N"));

        public Desktop()
        {
            Directory.CreateDirectory(Folder);
            // Only the top-level files of stubs/desktop are copied, and subfolders are not.
            foreach (string file in Directory.GetFiles(Path.Combine(StubsFolder, "desktop")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }

        public Process Start(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.ArgumentList.Add(Path.Combine(HelperFolder, "WinHelper.exe"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // The helper finds the desktop copy it should read and change through this variable.
            start.Environment["STUB_DESKTOP"] = Folder;
            // The dynamic loader searches the helper folder first, so the libraries kept beside
            // WinHelper.exe are loaded.
            start.Environment["LD_LIBRARY_PATH"] = HelperFolder;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            return Process.Start(start);
        }

        public (int Code, string Stdout, string Stderr) Run(params string[] args)
        {
            return Finish(Start(args));
        }

        public static (int Code, string Stdout, string Stderr) Finish(Process process)
        {
            using (process)
            {
                // Stdout is read in the background while stderr is drained, so a child that fills
                // one pipe cannot deadlock against a parent blocked on the other.
                string stdout = process.StandardOutput.ReadToEndAsync().Result;
                string stderr = process.StandardError.ReadToEnd();
                // The exit code can only be read after the process has ended.
                process.WaitForExit();
                return (process.ExitCode, stdout, stderr);
            }
        }

        /// <summary>Runs a command that must succeed and returns its one line of JSON.</summary>
        public JsonElement Ok(params string[] args)
        {
            (int code, string stdout, string stderr) = Run(args);
            Assert.True(code == 0, stderr);
            Assert.Equal("", stderr);
            return JsonDocument.Parse(stdout).RootElement;
        }

        /// <summary>Runs a command that must fail, and checks that it says why on stderr alone.</summary>
        public void Fails(string reason, params string[] args)
        {
            (int code, string stdout, string stderr) = Run(args);
            Assert.Equal(1, code);
            Assert.Equal("", stdout);
            // TrimEnd drops the trailing newline, so the reason must match the whole message
            // exactly.
            Assert.Equal("[win-helper] " + reason, stderr.TrimEnd());
        }

        public long[] WindowHandles()
        {
            return Ok("windows").GetProperty("windows").EnumerateArray().Select(w => w.GetProperty("hwnd").GetInt64()).ToArray();
        }

        /// <summary>An attribute of the Settings window's element with this runtime id, as saved.</summary>
        public string Attribute(string rid, string name)
        {
            // The saved tree sits in a file named after the Settings handle, for example
            // 131072.xml, and Single throws unless exactly one element has the runtime id.
            XElement element = XDocument.Load(Path.Combine(Folder, Settings + ".xml")).Root.DescendantsAndSelf().Single(e => (string)e.Attribute("rid") == rid);
            return (string)element.Attribute(name);
        }

        public void Dispose()
        {
            // The delete is recursive, so files a test added to the copy are removed too.
            Directory.Delete(Folder, true);
        }

        private static string Metadata(string key)
        {
            return typeof(Desktop).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }
    }
}
