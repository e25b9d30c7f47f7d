/*
 * Checks the helper's certificate modes from start to finish. Each test gets a fresh temporary
 * folder from Helper and may write a .cer file into it. It then runs a mode and asserts on the
 * exit code and on the per-mode log that the run leaves in that folder. Running prepare twice
 * checks that the second run finds the certificate already present instead of adding it again.
 * Cleanup runs in finally, so a certificate trusted by prepare is taken out even when an assertion
 * fails.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class CertificateTests {
    [Fact]
    public void PrepareTrustsTheCertificateOnceAndCleanupTakesItOut() {
        using var helper = new Helper();
        using var key = RSA.Create(2048);
        // The GUID makes each run's subject unique, so a copy left over from an earlier run cannot
        // make the first prepare report present instead of added.
        var request = new CertificateRequest("CN=ObfusGated test " + Guid.NewGuid(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        // Only the public certificate is exported, DER-encoded, as the .cer file the helper reads
        // beside its exe.
        File.WriteAllBytes(helper.Certificate, certificate.Export(X509ContentType.Cert));
        try {
            Assert.Equal(0, helper.Run("prepare").Exit);
            Assert.Contains("trustedPeople=added", helper.Log("prepare"));
            Assert.Equal(0, helper.Run("prepare").Exit);
            Assert.Contains("trustedPeople=present", helper.Log("prepare"));
        } finally {
            Assert.Equal(0, helper.Run("cleanup").Exit);
        }
        // This check sits after finally, so it runs only when the try block passed. One removal
        // shows the two prepare runs left a single trusted copy.
        Assert.Contains("trustedPeopleRemoved=1", helper.Log("cleanup"));
    }

    [Fact]
    public void WithoutCertificatePrepareFailsAndCleanupPasses() {
        using var helper = new Helper();
        // With no .cer file, prepare exits with 3 and logs the exact path it looked for, while
        // cleanup still succeeds with nothing to remove.
        Assert.Equal(3, helper.Run("prepare").Exit);
        Assert.Contains("missing-certificate=" + helper.Certificate, helper.Log("prepare"));
        Assert.Equal(0, helper.Run("cleanup").Exit);
    }

    [Fact]
    public void AFileThatIsNoCertificateEndsInTheErrorLog() {
        using var helper = new Helper();
        File.WriteAllText(helper.Certificate, "not a certificate");
        // Text that cannot be parsed makes prepare throw, and the exception goes to a separate
        // error log rather than the prepare log.
        Assert.Equal(1, helper.Run("prepare").Exit);
        Assert.Contains("Exception", File.ReadAllText(Path.Combine(helper.Folder, "ObfusGated-msi-error.log")));
    }

    [Fact]
    public void ArgumentsChooseTheModeAndReachTheLog() {
        using var helper = new Helper();
        // No arguments at all gives exit 2, the same as an unknown mode.
        Assert.Equal(2, helper.Run().Exit);
        Assert.Equal(2, helper.Run("Unknown", "--package-name", "Some.Package", "--version", "1.2.3.4").Exit);
        // The log file name is the mode in lower case, so "Unknown" writes the -msi-unknown.log
        // file.
        string log = helper.Log("unknown");
        Assert.Contains("unknown-mode", log);
        Assert.Contains("package=Some.Package", log);
        Assert.Contains("version=1.2.3.4", log);
    }
}
