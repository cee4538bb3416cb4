/*
 * xUnit tests of licence request creation, refusal of certificates that do not belong to the
 * pending request, hash stretching and current-lecture lookup. The constructor gives each test an
 * empty data folder, so every test starts with no pending request.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace LandaVio.Tests
{
    /// <summary>
    /// Each test has a data folder of its own (through XDG_DATA_HOME); the tests of this class run
    /// one after another, so they share the process environment safely.
    /// </summary>
    public class LicensingTests
    {
        /// <summary>
        /// Upper-case and colon-separated, so it fits COMMON_NAME_REGEX.
        /// </summary>
        private const string MAC = "0A:B1:3C:4D:5E:6F";

        public LicensingTests()
        {
            var dataHome = Path.Join(Path.GetTempPath(), "LandaVio.Tests", Guid.NewGuid().ToString());
            // GetFolderPath gives "" for a folder that does not exist.
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        private static string SelfSignedPem(string subject)
        {
            // A fresh key each call, so even a certificate with the request's exact subject has a
            // public key other than the pending one.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            return certificate.ExportCertificatePem();
        }

        private static string RequestSubject(string licenseRequest)
        {
            var pem = JsonNode.Parse(licenseRequest)!["request"]!.GetValue<string>();
            // Reads the subject back out of the PEM signing request inside the returned JSON.
            return CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256).SubjectName.Name;
        }

        [Fact]
        public void CreateLicenseRequest_SavesTheRequestAndReturnsItsSubject()
        {
            // Holds because the constructor's folder is new.
            Assert.False(Licensing.IsLicenseRequestAvailable());

            var licenseRequest = Licensing.CreateLicenseRequest(MAC, "{\"machine_name\":\"PC1\"}");

            Assert.True(Licensing.IsLicenseRequestAvailable());
            Assert.Equal("PC1", JsonNode.Parse(licenseRequest)!["status"]!["machine_name"]!.GetValue<string>());
            var match = Licensing.COMMON_NAME_REGEX().Match(RequestSubject(licenseRequest));
            Assert.True(match.Success);
            Assert.Equal(MAC, match.Groups["MAC"].Value);
            Assert.Matches("^[0-9A-F]{64}$", match.Groups["REQ"].Value);
        }

        [Fact]
        public void InstallLicenseKey_RefusesWhatIsNotTheRequestsCertificate()
        {
            var licensing = new Licensing();
            // No request exists yet, so this fails at the pending-request check before the
            // certificate is looked at.
            var anyCertificate = SelfSignedPem($"CN={MAC}-{new string('A', 64)}");
            Assert.Throws<LicensingException>(() => licensing.InstallLicenseKey(anyCertificate, MAC));

            var subject = RequestSubject(Licensing.CreateLicenseRequest(MAC, "{}"));
            // This one fails parsing; the next passes the subject and MAC checks but fails the
            // public-key comparison.
            Assert.Throws<LicensingException>(() => licensing.InstallLicenseKey("not a certificate", MAC));
            Assert.Throws<LicensingException>(() => licensing.InstallLicenseKey(SelfSignedPem(subject), MAC));

            // None of the refusals installs anything or removes the pending request.
            Assert.Null(licensing.LicenseKey);
            Assert.True(Licensing.IsLicenseRequestAvailable());
        }

        [Fact]
        public void GetHash_HashesTheTextStretchingTimesInAll()
        {
            var once = SHA256.HashData(Encoding.UTF8.GetBytes("key"));

            Assert.Equal(once, Licensing.GetHash("key", 1));
            // Stretching 3 is the first hash plus two more, hence SHA256 applied twice to once.
            Assert.Equal(SHA256.HashData(SHA256.HashData(once)), Licensing.GetHash("key", 3));
        }

        [Fact]
        public void Lectures_OnlyTheOneOnNowIsCurrent()
        {
            var now = DateTimeOffset.Now;
            var lectures = new JsonArray(
                new JsonObject { ["id"] = "ended", ["start"] = now.AddHours(-3), ["end"] = now.AddHours(-1) },
                new JsonObject { ["id"] = "on", ["start"] = now.AddHours(-1), ["end"] = now.AddHours(1) });
            // Written beside the test binaries, the path Licensing reads; "ended" finished an hour
            // ago, so only "on" spans now.
            File.WriteAllText(Path.Join(AppContext.BaseDirectory, "lectures.json"), lectures.ToJsonString());
            var licensing = new Licensing();

            Assert.Equal("on", Licensing.CurrentLectureId);
            Assert.Equal("on", licensing.GetLectureInfoForId(Licensing.CurrentLectureId)!.id);
            Assert.Null(licensing.GetLectureInfoForId("unknown"));
            // A null id returns null without consulting the file.
            Assert.Null(licensing.GetLectureInfoForId(null));
        }
    }
}
