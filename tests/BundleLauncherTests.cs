/*
 * End-to-end tests that build the launcher project with dotnet, run the resulting executable under
 * mono and check its output, exit code, cache folder and diagnostics report. Every run gets
 * environment variables that point the cache and the report into a per-test temporary folder and
 * turn on headless mode. The default launcher is built once, lazily, and shared by the tests. The
 * damaged-package theory instead builds its own launcher around a zip payload it writes itself.
 * Dispose deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The launcher builds share src/obj, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Framework.Project.Designer.Publishing.SingleExecutable.Tests
{
    public sealed class BundleLauncherTests : IDisposable
    {
        /// <summary>
        /// FindRoot walks up from the test binaries until it finds the folder holding
        /// src/BundleLauncher.csproj, so src and stubs paths resolve from the repository root.
        /// </summary>
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        private static readonly string SampleFolder = Path.Combine(Root, "stubs", "SampleApplication");
        // The launcher as a user builds it, around the sample packed by the build.
        private static readonly Lazy<string> DefaultLauncher = new Lazy<string>(() => Build(Path.Combine(Root, "src", "bin", "Debug", "net48", "BundleLauncher.exe")));
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty cache and
        /// its own report file.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("bundle-launcher-").FullName;

        private string Cache => Path.Combine(this.work, "cache");

        private string Diagnostics => Path.Combine(this.work, "diagnostics.txt");

        public void Dispose() { Directory.Delete(this.work, true); }

        [Fact]
        public void RunsThePackagedApplicationWithTheArgumentsAsTyped()
        {
            (int code, string output) = this.Run(DefaultLauncher.Value, this.Diagnostics, "two words", "a\"b", "C:\\dir\\", "");

            // The expected output is the greeting line, then each argument in brackets, then the
            // working directory that Run sets to the work folder. The embedded quote, the trailing
            // backslash and the empty argument all have to reach the program unchanged.
            Assert.Equal(new[] { Greeting(), "[two words]", "[a\"b]", "[C:\\dir\\]", "[]", this.work }, Lines(output));
            // The expected codes 4 here and 1 in the next test match the argument counts passed.
            Assert.Equal(4, code);
            string folder = Assert.Single(Directory.GetDirectories(this.Cache));
            // A name of 64 uppercase hex characters is the length of a SHA-256 digest in hex.
            Assert.Matches("^[0-9A-F]{64}$", Path.GetFileName(folder));
            Assert.True(File.Exists(Path.Combine(folder, "SampleApplication.exe")));
        }

        [Fact]
        public void LaunchAgainRestoresChangedFilesAndKeepsPreservedOnes()
        {
            this.Run(DefaultLauncher.Value, this.Diagnostics);
            string folder = Assert.Single(Directory.GetDirectories(this.Cache));
            // The test edits one file, replaces the program with text and deletes the symbols, to
            // see which of these the second launch restores.
            File.WriteAllText(Path.Combine(folder, "greeting.txt"), "Edited by the user.");
            File.WriteAllText(Path.Combine(folder, "SampleApplication.exe"), "not a program");
            File.Delete(Path.Combine(folder, "SampleApplication.pdb"));

            (int code, string output) = this.Run(DefaultLauncher.Value, this.Diagnostics, "again");

            // The edited greeting survives the relaunch, while the corrupted program must have
            // been restored, because it runs and prints.
            Assert.Equal(new[] { "Edited by the user.", "[again]", this.work }, Lines(output));
            Assert.Equal(1, code);
            Assert.True(File.Exists(Path.Combine(folder, "SampleApplication.pdb")));
        }

        [Theory]
        [InlineData("fingerprint", "Invalid package fingerprint.")]
        [InlineData("hash", "An embedded file failed integrity verification.")]
        [InlineData("missing", "An embedded file failed integrity verification.")]
        [InlineData("outside", "A package path is outside its application directory.")]
        [InlineData("entry", "Invalid package entry file.")]
        public void RefusesADamagedOrUnsafePackage(string damage, string message)
        {
            // Forcing the lazy build also builds the sample program, whose binary is read next.
            _ = DefaultLauncher.Value; // builds the sample program that the payload carries
            byte[] program = File.ReadAllBytes(Path.Combine(SampleFolder, "bin", "Debug", "net48", "SampleApplication.exe"));
            byte[] greeting = Encoding.UTF8.GetBytes("Hello");
            // "abc" is not a 64-character fingerprint. 64 'A's fits the form the launcher expects.
            string fingerprint = damage == "fingerprint" ? "abc" : new string('A', 64);
            string entryFile = damage == "entry" ? "sub/SampleApplication.exe" : "SampleApplication.exe";
            string path = damage == "outside" ? "../outside.txt" : "greeting.txt";
            string payload = Path.Combine(this.work, "payload.zip");
            using (ZipArchive zip = ZipFile.Open(payload, ZipArchiveMode.Create))
            {
                Add(zip, "SampleApplication.exe", program);
                // With "missing", the manifest still lists greeting.txt, but the zip has no entry
                // for it.
                if (damage != "missing") { Add(zip, path, greeting); }
                Add(zip, "bundle-manifest.xml", Encoding.UTF8.GetBytes(
                    "<bundle entryFile=\"" + entryFile + "\" fingerprint=\"" + fingerprint + "\">" +
                    "<file path=\"SampleApplication.exe\" sha256=\"" + Convert.ToHexString(SHA256.HashData(program)) + "\"/>" +
                    "<file path=\"" + path + "\" sha256=\"" + Convert.ToHexString(SHA256.HashData(damage == "hash" ? program : greeting)) + "\"/></bundle>"));
            }

            (int code, string output) = this.Run(Build(Path.Combine(this.work, "bin", "BundleLauncher.exe"), "-p:BundlePayload=" + payload), this.Diagnostics, "started");

            // A refused package must still exit with 1 and never start the program, which would
            // have printed "[started]".
            Assert.Equal(1, code);
            Assert.DoesNotContain("[started]", output);
            string[] written = Directory.Exists(this.Cache) ? Directory.GetFiles(this.Cache, "*", SearchOption.AllDirectories) : new string[0];
            // Any file written must lie under cache/<fingerprint>, so "../outside.txt" cannot land
            // beside the package folder.
            Assert.All(written, file => Assert.StartsWith(Path.Combine(this.Cache, fingerprint) + Path.DirectorySeparatorChar, file));
            Assert.Contains(message, File.ReadAllText(this.Diagnostics));
        }

        [Fact]
        public void ReportsEachStartupFailureAndSurvivesAnUnwritableReport()
        {
            // A file where the cache folder should be makes every start fail.
            File.WriteAllText(this.Cache, "not a folder");

            // Both failing runs append to the same report.
            Assert.Equal(1, this.Run(DefaultLauncher.Value, this.Diagnostics).code);
            Assert.Equal(1, this.Run(DefaultLauncher.Value, this.Diagnostics).code);
            (int code, string output) = this.Run(DefaultLauncher.Value, Path.Combine(this.work, "missing", "diagnostics.txt"));

            // Splitting on the marker yields one more part than there are occurrences. For
            // example, two reports give three parts, and 3 - 1 = 2. The third run's report folder
            // does not exist, so it adds nothing.
            Assert.Equal(2, File.ReadAllText(this.Diagnostics).Split("BundlePackage.RunExtracted").Length - 1);
            Assert.Equal(1, code);
            // No "Unhandled" text means the failed report write did not escape as an unhandled
            // exception.
            Assert.DoesNotContain("Unhandled", output);
        }

        private static string FindRoot(string folder)
        {
            return File.Exists(Path.Combine(folder, "src", "BundleLauncher.csproj")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }

        private static void Add(ZipArchive zip, string name, byte[] body)
        {
            using (Stream stream = zip.CreateEntry(name).Open()) { stream.Write(body); }
        }

        private static string Greeting() { return File.ReadAllText(Path.Combine(SampleFolder, "greeting.txt")).TrimEnd(); }

        /// <summary>
        /// Removing carriage returns makes Windows and Unix line endings compare the same. Trimming
        /// trailing newlines avoids an empty last element, while an empty line in the middle stays.
        /// </summary>
        private static string[] Lines(string output) { return output.Replace("\r", "").TrimEnd('\n').Split('\n'); }

        // Builds src/BundleLauncher.csproj as a user does and returns the launcher's path. A build
        // with properties (a payload of the test's) goes to the launcher's folder, not to src/bin.
        private static string Build(string launcher, params string[] properties)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true };
            // Turning off node reuse and the shared compiler leaves no build processes running
            // that would keep files in src/obj locked.
            foreach (string argument in new[] { "build", "src/BundleLauncher.csproj", "-nodeReuse:false", "-p:UseSharedCompilation=false" }.Concat(properties))
            {
                start.ArgumentList.Add(argument);
            }
            // Only builds with properties get -o, so a test payload never overwrites the default
            // launcher in src/bin.
            if (properties.Length != 0) { start.ArgumentList.Add("-o"); start.ArgumentList.Add(Path.GetDirectoryName(launcher)); }
            using (Process build = Process.Start(start))
            {
                // Reading output to the end before WaitForExit stops a full pipe from blocking the
                // build forever.
                string log = build.StandardOutput.ReadToEnd();
                build.WaitForExit();
                // The build log becomes the failure message when the build fails.
                Assert.True(build.ExitCode == 0, log);
            }
            return launcher;
        }

        // Runs the launcher with mono from the test's folder, headless, with stdout and stderr together.
        private (int code, string output) Run(string launcher, string diagnostics, params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = this.work, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(launcher);
            foreach (string argument in arguments) { start.ArgumentList.Add(argument); }
            // These variables point the launcher's cache and report into the work folder and turn
            // on headless mode.
            start.Environment["PROJECTDESIGNER_BUNDLE_HEADLESS"] = "1";
            start.Environment["PROJECTDESIGNER_BUNDLE_CACHE"] = this.Cache;
            start.Environment["PROJECTDESIGNER_BUNDLE_DIAGNOSTICS"] = diagnostics;
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read here, so neither pipe can
                // fill and stall the child.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stderr is appended after stdout, not interleaved with it.
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
