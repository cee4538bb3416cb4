/*
 * Binds a licence to a MAC address in two steps. CreateLicenseRequest makes a fresh RSA key, saves
 * it with the MAC and request hash as a pending-request file under local application data, and
 * returns JSON with a PEM signing request. InstallLicenseKey accepts an issued certificate only if
 * it matches that pending request, stores it with the key in the current user's certificate store
 * and deletes the file. The constructor reads that store back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LandaVio
{
    /// <summary>
    /// The licence key is a client certificate whose Common Name is "MAC-REQ": the MAC address of
    /// this machine and REQ, the upper-case hex SHA-256 of the public key of the licence request.
    /// </summary>
    internal partial class Licensing
    {
        /// <summary>
        /// Raised only by InstallLicenseKey, with true, after the certificate is stored and both
        /// properties are set.
        /// </summary>
        public event LicensingStatusChangeHandler? LicensingStatusChanged;

        public string? LicenseKey { get; private set; }
        public string? LicensedMACAddress { get; private set; }
        public string? LastMacAddress { get; set; }

        /// <summary>
        /// Upper-case hex only, as Convert.ToHexString writes it, so a MAC in lower case or with
        /// hyphens does not match; unanchored, so it finds the CN inside a full subject.
        /// </summary>
        [GeneratedRegex(@"CN=(?<MAC>[0-9A-F]{2}(?::[0-9A-F]{2}){5})-(?<REQ>[0-9A-F]{64})")]
        public static partial Regex COMMON_NAME_REGEX();

        private static string DataDirectory => Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleInstitute", "Supcom");
        private static string PendingRequestPath => Path.Join(DataDirectory, "LicenseRequest.json");
        private static string LecturesPath => Path.Join(AppContext.BaseDirectory, "lectures.json");

        public Licensing()
        {
            // Restores the licence installed earlier by InstallLicenseKey.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // The first certificate in store order with both a private key and a matching subject
            // wins; if none qualifies, both properties stay null.
            foreach (var certificate in store.Certificates)
            {
                var match = COMMON_NAME_REGEX().Match(certificate.Subject);
                if (certificate.HasPrivateKey && match.Success)
                {
                    LicenseKey = match.Groups["REQ"].Value;
                    LicensedMACAddress = match.Groups["MAC"].Value;
                    return;
                }
            }
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, hashed again until it has been hashed stretching times in all.
        /// </summary>
        public static byte[] GetHash(string text, int stretching)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            // With stretching 3 the text is hashed once and the loop adds two more (i = 1, 2);
            // with 1 or less the loop never runs.
            for (int i = 1; i < stretching; i++)
            {
                hash = SHA256.HashData(hash);
            }
            return hash;
        }

        public static bool IsLicenseRequestAvailable()
        {
            // True from CreateLicenseRequest until a successful InstallLicenseKey deletes the
            // file; failed installs leave it in place.
            return File.Exists(PendingRequestPath);
        }

        /// <summary>
        /// Creates a new key and its PKCS#10 request, saves them as the pending request (which voids
        /// the last one) and returns the JSON text that the user sends to the institute.
        /// </summary>
        public static string CreateLicenseRequest(string macAddress, string statusJson)
        {
            using var rsa = RSA.Create(2048);
            // SHA-256 of the DER public key is 32 bytes, so this is always 64 hex characters, the
            // value InstallLicenseKey later compares against the certificate's REQ.
            var req = Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
            var request = new CertificateRequest($"CN={macAddress}-{req}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // The private key is kept because the issued certificate carries only the public key;
            // InstallLicenseKey needs this key to pair with it.
            var pending = new PendingRequest { mac_address = macAddress, req = req, private_key = rsa.ExportPkcs8PrivateKeyPem() };
            try
            {
                Directory.CreateDirectory(DataDirectory);
                // Overwrites any earlier pending request, whose key is then lost.
                File.WriteAllText(PendingRequestPath, JsonSerializer.Serialize(pending));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new LicensingException("The license request could not be saved: " + e.Message);
            }

            var licenseRequest = new JsonObject
            {
                ["mac_address"] = macAddress,
                ["status"] = JsonNode.Parse(statusJson),
                ["request"] = request.CreateSigningRequestPem(),
            };
            return licenseRequest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Installs the certificate issued for the pending request, with that request's private key,
        /// in the user's certificate store.
        /// </summary>
        public void InstallLicenseKey(string crt, string macAddress)
        {
            if (!IsLicenseRequestAvailable())
            {
                throw new LicensingException("No license request is pending. Create a license request first.");
            }
            var pending = JsonSerializer.Deserialize<PendingRequest>(File.ReadAllText(PendingRequestPath))!;

            X509Certificate2 certificate;
            try
            {
                certificate = X509Certificate2.CreateFromPem(crt);
            }
            catch (CryptographicException)
            {
                throw new LicensingException("The selected file is not a license key.");
            }

            var match = COMMON_NAME_REGEX().Match(certificate.Subject);
            if (!match.Success)
            {
                throw new LicensingException("The license key has no valid subject.");
            }
            var licensedMacAddress = match.Groups["MAC"].Value;
            var licenseKey = match.Groups["REQ"].Value;
            // The MAC must agree with both the caller's value and the one recorded with the
            // pending request.
            if (licensedMacAddress != macAddress || licensedMacAddress != pending.mac_address)
            {
                throw new LicensingException("The license key is issued for another MAC address.");
            }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(pending.private_key);
            using var publicKey = certificate.GetRSAPublicKey();
            // The hash check alone would pass a certificate that merely copies the request's
            // subject; comparing the public key bytes ties it to the stored private key.
            if (licenseKey != pending.req || publicKey == null
                || !publicKey.ExportSubjectPublicKeyInfo().SequenceEqual(rsa.ExportSubjectPublicKeyInfo()))
            {
                throw new LicensingException("The license key is not issued for the last license request.");
            }

            // Reloaded from PKCS#12 so that the private key is persisted with the certificate.
            using var withKey = certificate.CopyWithPrivateKey(rsa);
            var persisted = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null,
                X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(persisted);
            }
            // Deleted only once the store holds the certificate, so any failure above leaves the
            // request pending; installing the same file again then finds none pending.
            File.Delete(PendingRequestPath);

            LicenseKey = licenseKey;
            LicensedMACAddress = licensedMacAddress;
            LicensingStatusChanged?.Invoke(this, true);
        }

        /// <summary>
        /// Id of the lecture in lectures.json with start &lt;= now &lt; end, else null.
        /// </summary>
        public static string? CurrentLectureId
        {
            get
            {
                var now = DateTimeOffset.Now;
                // First match in file order; end is exclusive, so a lecture ending exactly now is
                // not current.
                return ReadLectures().FirstOrDefault(x => x.start <= now && now < x.end)?.id;
            }
        }

        public LectureInfo? GetLectureInfoForId(string? lectureId)
        {
            if (lectureId == null)
            {
                return null;
            }
            return ReadLectures().FirstOrDefault(x => x.id == lectureId);
        }

        private static List<LectureInfo> ReadLectures()
        {
            // JSON null yields an empty list; property names match case-sensitively by default, so
            // the keys must be id, start and end.
            return JsonSerializer.Deserialize<List<LectureInfo>>(File.ReadAllText(LecturesPath)) ?? new List<LectureInfo>();
        }

        private class PendingRequest
        {
            /// <summary>
            /// The lower-case names are the JSON keys of the pending file; empty defaults keep them
            /// non-null.
            /// </summary>
            public string mac_address { get; set; } = "";
            public string req { get; set; } = "";
            public string private_key { get; set; } = "";
        }
    }

    internal class LectureInfo
    {
        public string? id { get; set; }
        public DateTimeOffset start { get; set; }
        public DateTimeOffset end { get; set; }
    }

    internal class LicensingException : Exception
    {
        public LicensingException(string message) : base(message)
        {
        }
    }
}
