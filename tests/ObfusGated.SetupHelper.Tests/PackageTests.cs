/*
 * Exercises the helper's install and remove modes against a package zip that Helper.WriteMsix
 * writes into the test folder. Install output is checked for the full package name built from the
 * constant below. A package with any other name makes install fail, and the exit code of that
 * failed install is also recorded in the install log. The last test starts a renamed copy of sleep
 * and checks that remove stops it and logs its id.
 */
using System.Diagnostics;
using Xunit;

public class PackageTests {
    const string Name = "MelsaLix.ObfusGatedVPN";

    [Fact]
    public void InstallKeepsTheSameVersionReplacesAnotherAndRemoveTakesItAway() {
        using var helper = new Helper();
        helper.WriteMsix(Name, "1.0.0.0");
        var run = helper.Run("install", "--version", "1.0.0.0");
        Assert.Equal(0, run.Exit);
        // \w{13} matches the 13-character publisher hash after the double underscore, which the
        // test cannot know in advance.
        Assert.Matches("installed " + Name + "_1.0.0.0_x64__\\w{13}", run.Output);
        run = helper.Run("install", "--version", "1.0.0.0");
        Assert.Equal(0, run.Exit);
        // Installing the same version again is reported as already installed and still exits 0.
        Assert.Contains("already-installed " + Name + "_1.0.0.0_", run.Output);
        helper.WriteMsix(Name, "2.0.0.0");
        run = helper.Run("install", "--version", "2.0.0.0");
        Assert.Equal(0, run.Exit);
        Assert.Contains("installed " + Name + "_2.0.0.0_", run.Output);
        run = helper.Run("install");
        Assert.Equal(0, run.Exit);
        Assert.Contains("installed " + Name + "_2.0.0.0_", run.Output);
        run = helper.Run("remove");
        Assert.Equal(0, run.Exit);
        Assert.Contains("removed 1", run.Output);
        // A second remove finds nothing and reports 0.
        Assert.Contains("removed 0", helper.Run("remove").Output);
    }

    [Fact]
    public void InstallWithoutMsixFails() {
        using var helper = new Helper();
        Assert.Equal(3, helper.Run("install").Exit);
        Assert.Contains("missing-package=", helper.Log("install"));
    }

    [Fact]
    public void AnMsixOfAnotherPackageFailsTheInstall() {
        using var helper = new Helper();
        helper.WriteMsix("Other.Package", "1.0.0.0");
        var run = helper.Run("install", "--version", "1.0.0.0");
        Assert.NotEqual(0, run.Exit);
        Assert.Contains("Package was not registered", run.Output);
        // The install log records the same exit code under powershell-exit.
        Assert.Contains("powershell-exit=" + run.Exit, helper.Log("install"));
    }

    [Fact]
    public void TheRunningAppIsStoppedFirst() {
        using var helper = new Helper();
        string app = Path.Combine(helper.Folder, "obfusgatedctl");
        // A copy of /bin/sleep under the app's name gives remove a process to find by that name.
        // It sleeps 300 seconds unless it is stopped.
        File.Copy("/bin/sleep", app);
        using var process = Process.Start(app, "300");
        Assert.Equal(0, helper.Run("remove").Exit);
        // Five seconds is far below the 300-second sleep, so exiting in time shows that remove
        // stopped the process.
        Assert.True(process.WaitForExit(5000));
        Assert.Contains("stopped=obfusgatedctl:" + process.Id, helper.Log("remove"));
    }
}
