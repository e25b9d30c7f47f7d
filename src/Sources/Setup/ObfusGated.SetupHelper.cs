/*
 * Runs one setup step per call, chosen by the first argument and resolved against files next to
 * the executable. "prepare" trusts the adjacent certificate in the machine TrustedPeople store,
 * and "cleanup" removes it again. "install" stops the app's processes and installs the adjacent
 * MSIX through PowerShell, and "remove" stops them and uninstalls every package with the given
 * name. Each run records key=value lines in a per-mode temp log, and the step's result becomes the
 * process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

internal static class Program {
    private const string DefaultPackageName = "MelsaLix.ObfusGatedVPN";

    private static int Main(string[] args) {
        try {
            // With no arguments it returns 2 before any log file is opened, so nothing is
            // recorded.
            if (args.Length == 0) {
                return 2;
            }

            // Lowercasing lets "Install" and "install" match the same case, and the mode also
            // becomes part of the log file name.
            string mode = args[0].ToLowerInvariant();
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string msix = Path.Combine(directory, "ObfusGated.msix");
            string certificate = Path.Combine(directory, "ObfusGated.cer");
            // A missing --version becomes an empty string, which the install script treats as
            // false, so it never takes the already-installed shortcut.
            string packageName = GetArgument(args, "--package-name") ?? DefaultPackageName;
            string version = GetArgument(args, "--version") ?? "";
            string log = Path.Combine(Path.GetTempPath(), "ObfusGated-msi-" + mode + ".log");
            // Appending is off, so each run overwrites the previous log for the same mode; the
            // encoding writes no byte-order mark.
            using (StreamWriter writer = new StreamWriter(log, false, new System.Text.UTF8Encoding(false))) {
                writer.WriteLine("mode=" + mode);
                writer.WriteLine("directory=" + directory);
                writer.WriteLine("package=" + packageName);
                writer.WriteLine("version=" + version);

                int exitCode;
                switch (mode) {
                    case "prepare":
                        exitCode = PrepareCertificate(certificate, writer);
                        break;
                    case "install":
                        exitCode = InstallPackage(msix, packageName, version, writer);
                        break;
                    case "remove":
                        exitCode = RemovePackage(packageName, writer);
                        break;
                    case "cleanup":
                        exitCode = CleanupCertificate(certificate, writer);
                        break;
                    default:
                        writer.WriteLine("unknown-mode");
                        exitCode = 2;
                        break;
                }

                writer.WriteLine("exit=" + exitCode);
                writer.Flush();
                return exitCode;
            }
        } catch (Exception error) {
            try {
                string log = Path.Combine(Path.GetTempPath(), "ObfusGated-msi-error.log");
                File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + error + Environment.NewLine);
            } catch {
            }
            return 1;
        }
    }

    private static string GetArgument(string[] args, string name) {
        for (int index = 1; index + 1 < args.Length; index++) {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)) {
                return args[index + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// A missing file returns 3. Thumbprints are compared case-insensitively and the certificate is
    /// added only when absent, so repeating prepare leaves a single copy.
    /// </summary>
    private static int PrepareCertificate(string path, TextWriter writer) {
        if (!File.Exists(path)) {
            writer.WriteLine("missing-certificate=" + path);
            return 3;
        }

        X509Certificate2 certificate = new X509Certificate2(path);
        using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine)) {
            store.Open(OpenFlags.ReadWrite);
            bool found = false;
            foreach (X509Certificate2 existing in store.Certificates) {
                if (string.Equals(existing.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                store.Add(certificate);
            }
            writer.WriteLine("trustedPeople=" + (found ? "present" : "added"));
            store.Close();
        }
        return 0;
    }

    /// <summary>
    /// Unlike prepare, a missing file returns 0 here. Every matching entry is collected instead of
    /// stopping at the first, so duplicates are removed too.
    /// </summary>
    private static int CleanupCertificate(string path, TextWriter writer) {
        if (!File.Exists(path)) {
            writer.WriteLine("missing-certificate=" + path);
            return 0;
        }

        X509Certificate2 certificate = new X509Certificate2(path);
        using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine)) {
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection matches = new X509Certificate2Collection();
            foreach (X509Certificate2 existing in store.Certificates) {
                if (string.Equals(existing.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)) {
                    matches.Add(existing);
                }
            }
            if (matches.Count > 0) {
                store.RemoveRange(matches);
            }
            writer.WriteLine("trustedPeopleRemoved=" + matches.Count);
            store.Close();
        }
        return 0;
    }

    private static int InstallPackage(string msix, string packageName, string version, TextWriter writer) {
        if (!File.Exists(msix)) {
            writer.WriteLine("missing-package=" + msix);
            return 3;
        }

        // Running app processes are killed before the package is replaced.
        StopApplication(writer);
        string command =
            "$ErrorActionPreference = 'Stop'\n" +
            "$name = '" + Escape(packageName) + "'\n" +
            "$version = '" + Escape(version) + "'\n" +
            "$msix = '" + Escape(msix) + "'\n" +
            "$existing = Get-AppxPackage -Name $name -ErrorAction SilentlyContinue\n" +
            "if ($existing -and $version -and $existing.Version -eq [version]$version) { Write-Output ('already-installed ' + $existing.PackageFullName); exit 0 }\n" +
            "if ($existing) { Remove-AppxPackage -Package $existing.PackageFullName -ErrorAction Stop }\n" +
            "Add-AppxPackage -Path $msix -ForceApplicationShutdown -ErrorAction Stop\n" +
            "$installed = Get-AppxPackage -Name $name -ErrorAction Stop\n" +
            "if (-not $installed) { throw 'Package was not registered' }\n" +
            "Write-Output ('installed ' + $installed.PackageFullName)\n";
        return RunPowerShell(command, writer);
    }

    private static int RemovePackage(string packageName, TextWriter writer) {
        StopApplication(writer);
        // @() forces an array so .Count is correct for zero or one result; no installed package
        // prints "removed 0" and exits 0.
        string command =
            "$ErrorActionPreference = 'Stop'\n" +
            "$name = '" + Escape(packageName) + "'\n" +
            "$packages = @(Get-AppxPackage -Name $name -ErrorAction SilentlyContinue)\n" +
            "foreach ($package in $packages) { Remove-AppxPackage -Package $package.PackageFullName -ErrorAction Stop }\n" +
            "Write-Output ('removed ' + $packages.Count)\n";
        return RunPowerShell(command, writer);
    }

    private static void StopApplication(TextWriter writer) {
        // Each matching process is killed and given up to 5 seconds to exit. Errors such as an
        // already-exited process are ignored, and the handle is disposed either way.
        string[] names = new string[] { "obfusgated_vpn", "obfusgated_vpn_host", "obfusgatedctl" };
        foreach (string name in names) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                try {
                    process.Kill();
                    process.WaitForExit(5000);
                    writer.WriteLine("stopped=" + name + ":" + process.Id);
                } catch {
                } finally {
                    process.Dispose();
                }
            }
        }
    }

    private static int RunPowerShell(string script, TextWriter writer) {
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string sysnative = Path.Combine(windows, "Sysnative\\WindowsPowerShell\\v1.0\\powershell.exe");
        string system32 = Path.Combine(windows, "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
        // Sysnative exists only for a 32-bit process on 64-bit Windows, where it reaches the
        // 64-bit PowerShell; otherwise System32 is used.
        string powershell = File.Exists(sysnative) ? sysnative : system32;
        ProcessStartInfo startInfo = new ProcessStartInfo {
            FileName = powershell,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using (Process process = Process.Start(startInfo)) {
            // The wait is 300000 ms, five minutes; on timeout the process is killed and 124 is
            // returned. Output is not redirected, so the script's Write-Output lines do not reach
            // this log.
            if (!process.WaitForExit(300000)) {
                try {
                    process.Kill();
                } catch {
                }
                writer.WriteLine("powershell=timeout");
                return 124;
            }
            writer.WriteLine("powershell-exit=" + process.ExitCode);
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Values are embedded in single-quoted PowerShell literals, where a doubled quote stands for
    /// one, so a'b becomes 'a''b'.
    /// </summary>
    private static string Escape(string value) {
        return value.Replace("'", "''");
    }
}
