/*
 * Gives each test its own temporary folder holding a copy of the built helper exe. It runs that
 * exe through a bash script at the repository root, with TMPDIR and SETUP_HELPER pointing into the
 * folder, so the logs and packages the tests read and write all stay there. Root is found once by
 * walking up from the test binaries to the directory holding dotnet-tools.json. WriteMsix builds a
 * package zip containing only a manifest, and Dispose deletes the folder with everything in it.
 */
using System.Diagnostics;
using System.IO.Compression;

// Runs the built helper through stubs/windows.sh, as the README's start does, in a folder of its own
// that holds a copy of the exe (with ObfusGated.cer and ObfusGated.msix beside it) and serves as TMPDIR.
sealed class Helper : IDisposable {
    static readonly string Root = FindRoot();
    /// <summary>
    /// Each instance gets a newly created folder with a random suffix, so tests running in parallel
    /// do not share logs or packages.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("ObfusGated-test-").FullName;

    public Helper() {
        // Needs the Debug net48 build output; if it is missing, File.Copy throws and the test
        // fails in its constructor.
        File.Copy(Path.Combine(Root, "src/Sources/Setup/bin/Debug/net48/ObfusGated.SetupHelper.exe"), Path.Combine(Folder, "ObfusGated.SetupHelper.exe"));
    }

    public string Certificate => Path.Combine(Folder, "ObfusGated.cer");

    public (int Exit, string Output) Run(params string[] args) {
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "stubs/windows.sh"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["TMPDIR"] = Folder;
        start.Environment["SETUP_HELPER"] = Path.Combine(Folder, "ObfusGated.SetupHelper.exe");
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is drained, so neither pipe can fill up and
        // stall the child. Stderr text is appended after stdout rather than interleaved with it.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public string Log(string mode) => File.ReadAllText(Path.Combine(Folder, "ObfusGated-msi-" + mode + ".log"));

    public void WriteMsix(string name, string version) {
        string path = Path.Combine(Folder, "ObfusGated.msix");
        // ZipArchiveMode.Create needs a new file, so any earlier package is deleted first;
        // File.Delete does nothing when there is none.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open());
        writer.Write("<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Identity Name=\"" + name +
            "\" Version=\"" + version + "\" Publisher=\"CN=Test\" ProcessorArchitecture=\"x64\" /></Package>");
    }

    public void Dispose() => Directory.Delete(Folder, true);

    static string FindRoot() {
        string directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "dotnet-tools.json"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }
}
