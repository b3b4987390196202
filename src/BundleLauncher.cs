/*
 * Runs an application packaged inside this executable: it opens an embedded zip payload, reads its
 * XML manifest, copies each listed file into a cache folder named by the package fingerprint, then
 * starts the entry file as a child process and returns its exit code. A named mutex keyed on the
 * fingerprint stops two launches of the same package from extracting at the same time. A file
 * already in the cache is skipped when its SHA-256 matches the manifest or the manifest marks it
 * preserveChanges. On any failure the launcher logs the exception, shows a message box unless
 * headless mode is set, and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Framework.Project.Designer.Publishing.SingleExecutable
{
    internal static class BundleLauncher
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                using (BundlePackage package = new BundlePackage())
                {
                    // The child's exit code becomes this process's exit code, and disposing the
                    // package afterwards closes the embedded archive.
                    return package.RunExtracted(args);
                }
            }
            catch (Exception ex)
            {
                BundleDiagnostics.Write(ex.ToString());
                // Only the exact value "1" suppresses the dialog, so unattended runs do not block
                // on it. The error has already been logged at this point.
                if (Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_HEADLESS") != "1")
                {
                    System.Windows.Forms.MessageBox.Show("The packaged application could not start.\n\n" + ex.GetBaseException().Message, Path.GetFileNameWithoutExtension(typeof(BundleLauncher).Assembly.Location), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                return 1;
            }
        }
    }

    internal sealed class BundlePackage : IDisposable
    {
        /// <summary>
        /// Serializes access to the shared ZipArchive in ReadOptional.
        /// </summary>
        private readonly object sync = new object();
        private readonly ZipArchive archive;
        private readonly XmlDocument manifest;
        internal string EntryFile { get; private set; }
        /// <summary>
        /// Names both the cache subfolder and the mutex. It is validated in RunExtracted, not here.
        /// </summary>
        private readonly string fingerprint;

        internal BundlePackage()
        {
            Stream stream = typeof(BundlePackage).Assembly.GetManifestResourceStream("Bundle.Payload");
            if (stream == null)
            {
                throw new InvalidDataException("The embedded application payload is missing.");
            }
            // Because leaveOpen is false, disposing the archive also closes the resource stream.
            this.archive = new ZipArchive(stream, ZipArchiveMode.Read, false);
            this.manifest = new XmlDocument();
            // With no resolver and DTDs prohibited, loading the manifest processes no DTD and
            // fetches no external resource.
            this.manifest.XmlResolver = null;
            using (Stream manifestStream = this.archive.GetEntry("bundle-manifest.xml").Open())
            {
                using (XmlReader xmlReader = XmlReader.Create(manifestStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    manifest.Load(xmlReader);
                }
            }
            // GetAttribute returns an empty string when the attribute is missing, and an empty
            // fingerprint then fails the length check in RunExtracted.
            this.EntryFile = manifest.DocumentElement.GetAttribute("entryFile");
            this.fingerprint = manifest.DocumentElement.GetAttribute("fingerprint");
        }

        internal int RunExtracted(string[] args)
        {
            // The fingerprint must be exactly 64 uppercase hex characters, the same form FileHash
            // produces, so lowercase is rejected. This also keeps separators and dots out of the
            // folder path and the mutex name.
            if (fingerprint.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(fingerprint, "^[0-9A-F]+$"))
            {
                throw new InvalidDataException("Invalid package fingerprint.");
            }
            string configuredCache = Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_CACHE");
            if (string.IsNullOrEmpty(configuredCache))
            {
                configuredCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectDesigner", "SingleExecutable");
            }
            string cachedApplication = Path.Combine(Path.GetFullPath(configuredCache), fingerprint);
            // The Local\ prefix scopes the mutex to the current session.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, "Local\\ProjectDesigner.SingleExecutable." + fingerprint))
            {
                bool hasLock = false;
                try
                {
                    // An abandoned mutex means the previous holder exited while holding it.
                    // Ownership still passes to this process, and the hash checks below redo any
                    // file left incomplete.
                    try { hasLock = mutex.WaitOne(); }
                    catch (System.Threading.AbandonedMutexException) { hasLock = true; }
                    Directory.CreateDirectory(cachedApplication);
                    foreach (XmlElement filePart in manifest.DocumentElement.SelectNodes("file"))
                    {
                        string relativePath = filePart.GetAttribute("path");
                        // For example, "bin/app.dll" resolves to
                        // <cache>\<fingerprint>\bin\app.dll, while "../x" resolves outside that
                        // folder and is rejected below. Adding the separator to the prefix stops a
                        // sibling folder such as <fingerprint>X from passing.
                        string fullPath = Path.GetFullPath(Path.Combine(cachedApplication, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                        if (!fullPath.StartsWith(cachedApplication + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("A package path is outside its application directory.");
                        }
                        string expectedHash = filePart.GetAttribute("sha256");
                        // A preserveChanges file keeps any local edits once it exists. Other files
                        // are rewritten whenever their hash differs from the manifest.
                        if (File.Exists(fullPath) && (filePart.GetAttribute("preserveChanges") == "true" || FileHash(fullPath) == expectedHash))
                        {
                            continue;
                        }

                        byte[] body = ReadOptional(relativePath);
                        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                        {
                            // An entry missing from the archive (null) is treated the same as a
                            // hash mismatch.
                            if (body == null || BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "") != expectedHash)
                            {
                                throw new InvalidDataException("An embedded file failed integrity verification.");
                            }
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        // The content is written to a uniquely named temporary file and then
                        // swapped in, so fullPath never holds partly written content.
                        string temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            File.WriteAllBytes(temporary, body);
                            if (File.Exists(fullPath)) { File.Replace(temporary, fullPath, null); }
                            else { File.Move(temporary, fullPath); }
                        }
                        finally
                        {
                            // After a successful Replace or Move the temporary file no longer
                            // exists, so this only removes a leftover when a step failed.
                            if (File.Exists(temporary)) { File.Delete(temporary); }
                        }
                    }
                }
                finally
                {
                    if (hasLock) { mutex.ReleaseMutex(); }
                }
            }
            // The entry must be a bare file name in the cache root; for example, "bin\app.exe" is
            // rejected.
            if (Path.GetFileName(EntryFile) != EntryFile)
            {
                throw new InvalidDataException("Invalid package entry file.");
            }

            // Each argument is wrapped in quotes using the Windows argv convention: backslashes
            // are counted and doubled only when they come before a quote or the closing quote. For
            // example, a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and a\b stays "a\b".
            StringBuilder argumentBuilder = new StringBuilder();
            foreach (string argument in args)
            {
                if (argumentBuilder.Length != 0) { argumentBuilder.Append(' '); }
                argumentBuilder.Append('"');
                int slashes = 0;
                foreach (char character in argument)
                {
                    if (character == '\\') { slashes++; continue; }
                    argumentBuilder.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
                    argumentBuilder.Append(character);
                    slashes = 0;
                }
                argumentBuilder.Append('\\', slashes * 2).Append('"');
            }
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(cachedApplication, EntryFile), argumentBuilder.ToString());
            startInfo.UseShellExecute = false;
            // The child starts in the launcher's current directory, not the cache folder, so
            // relative paths in its arguments resolve against the caller's directory.
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
            {
                if (process == null) { throw new IOException("The packaged application could not start."); }
                // This waits with no timeout.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns the hash as uppercase hex with the dashes removed, which is 64 characters, the
        /// format used by the manifest's sha256 attribute.
        /// </summary>
        private static string FileHash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }
        /// <summary>
        /// Returns null when the entry does not exist. The lock is needed because every caller
        /// shares one ZipArchive instance.
        /// </summary>
        internal byte[] ReadOptional(string path)
        {
            lock (this.sync)
            {
                ZipArchiveEntry entry = this.archive.GetEntry(path);
                if (entry == null) return null;
                using (Stream stream = entry.Open())
                using (MemoryStream output = new MemoryStream())
                {
                    stream.CopyTo(output);
                    return output.ToArray();
                }
            }
        }
        public void Dispose() { this.archive.Dispose(); }
    }

    internal static class BundleDiagnostics
    {
        /// <summary>
        /// Does nothing unless PROJECTDESIGNER_BUNDLE_DIAGNOSTICS names a file. Text is appended as
        /// UTF-8 without a BOM, and IO and access errors are swallowed so a failed write does not
        /// throw out of Main's catch block.
        /// </summary>
        internal static void Write(string text)
        {
            string destination = Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_DIAGNOSTICS");
            if (string.IsNullOrEmpty(destination)) return;
            try { File.AppendAllText(destination, text + Environment.NewLine, new UTF8Encoding(false)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
