/*
 * Keeps a per-machine trial or lifetime license in a signed JSON file. The trial dates are also
 * kept as a signed anchor in a second file and, on Windows with the default path, in the current
 * user's registry. GetLicenseStatusAsync, ActivateLicenseKeyAsync and ClearLicenseAsync all go
 * through LoadOrInitLicenseAsync, which checks the stored file against an HMAC and the cached
 * machine fingerprint, or creates a trial seeded from the anchor. Every SaveLicenseAsync call is
 * followed by SaveAnchorAsync, so both stores carry the same first-run and last-seen dates.
 * License keys are checked by recomputing a truncated HMAC over the lowercased email and the key's
 * nonce.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IxdaNo.Data.Local.Services
{
    /// <summary>
    /// Passing a custom path moves storage and also turns off the registry copy of the anchor;
    /// passing a clock provider fixes what counts as "now".
    /// </summary>
    public class LocalLicenseService : ILicenseService
    {
        private readonly string? _customFilePath;
        /// <summary>
        /// All time comparisons and new dates in the instance methods read this delegate, while the
        /// LicenseFileModel property defaults read the system clock directly.
        /// </summary>
        private readonly Func<DateTime> _utcNowProvider;

        public LocalLicenseService(string? customFilePath = null, Func<DateTime>? utcNowProvider = null)
        {
            _customFilePath = customFilePath;
            _utcNowProvider = utcNowProvider ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// A non-empty custom path is returned as given, without creating its directory; otherwise
        /// the file is license.dat in an IxdaNo folder under local application data, created on
        /// demand.
        /// </summary>
        private string GetLicenseFilePath()
        {
            if (!string.IsNullOrEmpty(_customFilePath))
            {
                return _customFilePath;
            }

            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "IxdaNo");

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return Path.Combine(directory, "license.dat");
        }

        private string GetAnchorFilePath()
        {
            // The anchor sits beside the license file with ".anchor" appended, for example
            // license.dat.anchor, so a custom path moves the anchor too.
            return GetLicenseFilePath() + ".anchor";
        }

        /// <summary>
        /// Static initializers run once when the type is first used, so the fingerprint is computed
        /// once per process and every later comparison sees the same value.
        /// </summary>
        private static readonly string CachedMachineFingerprint = ComputeMachineFingerprint();

        public static string GetMachineFingerprint()
        {
            return CachedMachineFingerprint;
        }

        /// <summary>
        /// Reads the Windows MachineGuid through the 64-bit registry view, so a 32-bit process gets
        /// the same value; any exception or an empty value falls through to the environment tokens.
        /// </summary>
        private static string ComputeMachineFingerprint()
        {
            string machineGuid = string.Empty;
            try
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var cryptKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    machineGuid = cryptKey?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                }
            }
            catch
            {
                // Fall back to environment tokens.
            }

            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                // On this path, a change to the machine name, the user name or the processor count
                // changes the fingerprint, and a stored license file no longer matches.
                machineGuid = $"{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}";
            }

            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes("IXDANO_HWID_" + machineGuid);
            var hash = sha.ComputeHash(bytes);
            // The hex form of the 32-byte SHA-256 digest is 64 uppercase characters; the first 32
            // are kept, which is 16 bytes of the hash.
            return Convert.ToHexString(hash).Substring(0, 32);
        }

        /// <summary>
        /// Builds keys as VOLT-LIFETIME-{8-char nonce}-{12 hex signature}; the email is trimmed and
        /// lowercased, so any casing of the same address gives the same key.
        /// </summary>
        public static string GenerateLicenseKeyForEmail(string email, string? customNonce = null)
        {
            var normalizedEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            // Without a custom nonce, 4 random bytes give exactly 8 uppercase hex characters.
            var nonce = string.IsNullOrWhiteSpace(customNonce)
                ? Convert.ToHexString(RandomNumberGenerator.GetBytes(4))
                : customNonce.Trim().ToUpperInvariant();
            
            // A custom nonce is forced to 8 characters: "ab12" becomes "AB120000" and
            // "abcdef123456" becomes "ABCDEF12".
            if (nonce.Length > 8) nonce = nonce.Substring(0, 8);
            nonce = nonce.PadRight(8, '0');

            var signature = ComputeLicenseKeySignature(normalizedEmail, nonce);
            return $"VOLT-LIFETIME-{nonce}-{signature}";
        }

        public static bool VerifyLicenseKey(string licenseKey, string email)
        {
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            // Uppercasing the key lets lowercase input still match, because
            // ComputeLicenseKeySignature emits uppercase hex.
            var cleanKey = licenseKey.Trim().ToUpperInvariant();
            var normalizedEmail = email.Trim().ToLowerInvariant();

            var parts = cleanKey.Split('-');
            if (parts.Length != 4)
            {
                return false;
            }

            if (parts[0] != "VOLT" || parts[1] != "LIFETIME")
            {
                return false;
            }

            var nonce = parts[2];
            var sigPart = parts[3];
            // These lengths match what the generator produces, so the comparison below works on
            // byte arrays of equal length.
            if (nonce.Length != 8 || sigPart.Length != 12)
            {
                return false;
            }

            // The nonce taken from the key is signed again with the normalized email, so a key
            // issued for one address fails for any other address.
            var expectedSig = ComputeLicenseKeySignature(normalizedEmail, nonce);
            
            // Constant time comparison to prevent timing attacks
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(sigPart),
                Encoding.ASCII.GetBytes(expectedSig));
        }

        private static readonly byte[] KeygenSecretKey = Encoding.UTF8.GetBytes("<LICENSE_ISSUER_SECRET_PLACEHOLDER>");

        /// <summary>
        /// Signs "IXDANO_KEY_V2|email|nonce" and keeps the first 12 hex characters, which is 6
        /// bytes of the HMAC; changing the prefix, the separator or the length invalidates every
        /// issued key.
        /// </summary>
        private static string ComputeLicenseKeySignature(string normalizedEmail, string nonce)
        {
            using var hmac = new HMACSHA256(KeygenSecretKey);
            var dataToSign = $"IXDANO_KEY_V2|{normalizedEmail}|{nonce}";
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(dataToSign));
            return Convert.ToHexString(hash).Substring(0, 12);
        }

        /// <summary>
        /// Stored as indented JSON in the license file; Signature covers every other property
        /// through ComputeModelHmac.
        /// </summary>
        private class LicenseFileModel
        {
            /// <summary>
            /// If a deserialized file lacks these two properties, the defaults come from the system
            /// clock rather than from the injected provider.
            /// </summary>
            public DateTime FirstRunDate { get; set; } = DateTime.UtcNow;
            public DateTime LastSeenDateUtc { get; set; } = DateTime.UtcNow;
            public string MachineFingerprint { get; set; } = string.Empty;
            public bool IsLifetime { get; set; }
            public string? LicenseKey { get; set; }
            public string? Email { get; set; }
            public DateTime? CloudSyncExpiresAt { get; set; }
            public string? Signature { get; set; }
        }

        /// <summary>
        /// Mirrors the trial dates outside the license file; an empty Signature never verifies,
        /// because VerifySignatureConstantTime rejects empty input.
        /// </summary>
        private class TrialAnchorModel
        {
            public DateTime FirstRunDateUtc { get; set; }
            public DateTime LastSeenDateUtc { get; set; }
            public string Signature { get; set; } = string.Empty;
        }

        private static readonly byte[] MasterHmacKey = Encoding.UTF8.GetBytes("<LICENSE_HMAC_KEY_PLACEHOLDER>");

        /// <summary>
        /// Joins the fields with '|' in a fixed order under a V2 prefix, with dates as UTC
        /// round-trip "O" strings, a null key as "TRIAL", a null expiry as "NONE" and the email
        /// lowercased. Including the fingerprint makes a file copied from another machine fail
        /// verification. Any change to this layout invalidates every stored file.
        /// </summary>
        private static string ComputeModelHmac(LicenseFileModel model)
        {
            var plannedExDatePlaceholder = model.CloudSyncExpiresAt?.ToUniversalTime().ToString("O") ?? "NONE";
            var stringToSign = string.Join("|", "IXDANO_LIC_V2",
                model.FirstRunDate.ToUniversalTime().ToString("O"),
                model.LastSeenDateUtc.ToUniversalTime().ToString("O"),
                model.IsLifetime ? "1" : "0",
                model.LicenseKey ?? "TRIAL",
                (model.Email ?? string.Empty).ToLowerInvariant(),
                plannedExDatePlaceholder,
                model.MachineFingerprint);
            using var hmac = new HMACSHA256(MasterHmacKey);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Binds the two trial dates to this machine's fingerprint using the same key as the
        /// license file. Calling ToUniversalTime here lets dates read back from the registry as
        /// local time produce the same signature.
        /// </summary>
        private static string ComputeAnchorHmac(DateTime firstRunUtc, DateTime lastSeenUtc)
        {
            var stringToSign = $"IXDANO_ANCHOR_V2|{firstRunUtc.ToUniversalTime():O}|{lastSeenUtc.ToUniversalTime():O}|{CachedMachineFingerprint}";
            using var hmac = new HMACSHA256(MasterHmacKey);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Null or empty signatures fail at once; otherwise the Base64 strings are compared as
        /// bytes, and FixedTimeEquals returns false when the lengths differ.
        /// </summary>
        private static bool VerifySignatureConstantTime(string? actualBase64, string expectedBase64)
        {
            if (string.IsNullOrEmpty(actualBase64)) return false;
            var actualBytes = Encoding.UTF8.GetBytes(actualBase64);
            var expectedBytes = Encoding.UTF8.GetBytes(expectedBase64);
            return CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes);
        }

        /// <summary>
        /// A source counts only if its signature verifies; a missing, unreadable or mismatching
        /// source stays null instead of raising an exception.
        /// </summary>
        private async Task<(DateTime FirstRun, DateTime LastSeen)?> TryLoadAnchorAsync()
        {
            (DateTime FirstRun, DateTime LastSeen)? fileAnchor = default((DateTime, DateTime)?);
            (DateTime FirstRun, DateTime LastSeen)? regAnchor = default((DateTime, DateTime)?);

            // 1. Try loading from local anchor file
            var anchorPath = GetAnchorFilePath();
            if (File.Exists(anchorPath))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(anchorPath);
                    var anchor = JsonSerializer.Deserialize<TrialAnchorModel>(json);
                    if (anchor != null)
                    {
                        var expectedSig = ComputeAnchorHmac(anchor.FirstRunDateUtc, anchor.LastSeenDateUtc);
                        if (VerifySignatureConstantTime(anchor.Signature, expectedSig))
                        {
                            fileAnchor = (anchor.FirstRunDateUtc, anchor.LastSeenDateUtc);
                        }
                    }
                }
                catch { }
            }

            // 2. Try loading from Registry (Windows Desktop backup, bypassed if custom file path is used for unit testing)
            if (string.IsNullOrEmpty(_customFilePath) && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Software\IxdaNo\Security");
                    if (key != null)
                    {
                        var firstRunStr = key.GetValue("AnchorFirstRun")?.ToString();
                        var lastSeenStr = key.GetValue("AnchorLastSeen")?.ToString();
                        var signature = key.GetValue("AnchorSignature")?.ToString();

                        // DateTime.TryParse turns the stored "O" strings ending in Z into
                        // local-kind times, which is why both the signature check and the stored
                        // tuple convert them back to UTC.
                        if (!string.IsNullOrEmpty(firstRunStr) && !string.IsNullOrEmpty(lastSeenStr) &&
                            DateTime.TryParse(firstRunStr, out var firstRun) && DateTime.TryParse(lastSeenStr, out var lastSeen))
                        {
                            var expectedSig = ComputeAnchorHmac(firstRun, lastSeen);
                            if (VerifySignatureConstantTime(signature, expectedSig))
                            {
                                regAnchor = (firstRun.ToUniversalTime(), lastSeen.ToUniversalTime());
                            }
                        }
                    }
                }
                catch { }
            }

            // 3. Resolve with minimal trial privilege
            if (fileAnchor.HasValue && regAnchor.HasValue)
            {
                // When both sources are valid, the earliest first run and the latest last seen
                // win, giving the fewest trial days left and the strictest backward-clock check.
                // For example, a file first run on day 5 and a registry first run on day 2 gives
                // day 2.
                var minFirstRun = fileAnchor.Value.FirstRun < regAnchor.Value.FirstRun ? fileAnchor.Value.FirstRun : regAnchor.Value.FirstRun;
                var maxLastSeen = fileAnchor.Value.LastSeen > regAnchor.Value.LastSeen ? fileAnchor.Value.LastSeen : regAnchor.Value.LastSeen;
                return (minFirstRun, maxLastSeen);
            }

            // With one valid source that source is used; with none, null tells the caller to start
            // from the current time.
            return fileAnchor ?? regAnchor;
        }

        /// <summary>
        /// Both writes are best effort: a failure in one does not stop the other, and nothing is
        /// reported to the caller.
        /// </summary>
        private async Task SaveAnchorAsync(DateTime firstRunUtc, DateTime lastSeenUtc)
        {
            var sig = ComputeAnchorHmac(firstRunUtc, lastSeenUtc);

            // 1. Save to local anchor file
            try
            {
                var anchorPath = GetAnchorFilePath();
                var anchor = new TrialAnchorModel
                {
                    FirstRunDateUtc = firstRunUtc,
                    LastSeenDateUtc = lastSeenUtc,
                    Signature = sig
                };
                var json = JsonSerializer.Serialize(anchor);
                await File.WriteAllTextAsync(anchorPath, json);
            }
            catch { }

            // 2. Save to Registry (Windows only, bypassed if custom file path is used for unit testing)
            if (string.IsNullOrEmpty(_customFilePath) && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                try
                {
                    // CreateSubKey opens the key or creates it, so the first save also sets up the
                    // registry location.
                    using var key = Registry.CurrentUser.CreateSubKey(@"Software\IxdaNo\Security");
                    if (key != null)
                    {
                        key.SetValue("AnchorFirstRun", firstRunUtc.ToUniversalTime().ToString("O"));
                        key.SetValue("AnchorLastSeen", lastSeenUtc.ToUniversalTime().ToString("O"));
                        key.SetValue("AnchorSignature", sig);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Verifies files written before fingerprints were stored; it signs only the first run, the
        /// lifetime flag and the key, using the default DateTime and bool formatting.
        /// </summary>
        private static string ComputeLegacyV1Hmac(LicenseFileModel model)
        {
            var secret = "<LEGACY_LICENSE_SECRET_PLACEHOLDER>";
            var secretBytes = Encoding.UTF8.GetBytes(secret);
            var stringToSign = $"IXDANO_LIC_V1|{model.FirstRunDate:O}|{model.IsLifetime}|{model.LicenseKey ?? "TRIAL"}";
            using var hmac = new HMACSHA256(secretBytes);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Returns IsTampered false only when the file verifies, is upgraded, or is freshly
        /// created; every other outcome, including bad JSON or any exception, gives a null model
        /// with IsTampered true.
        /// </summary>
        private async Task<(LicenseFileModel? Model, bool IsTampered)> LoadOrInitLicenseAsync()
        {
            var filePath = GetLicenseFilePath();
            var nowUtc = _utcNowProvider();

            if (File.Exists(filePath))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(filePath);
                    var model = JsonSerializer.Deserialize<LicenseFileModel>(json);
                    if (model == null)
                    {
                        return (null, true);
                    }

                    // An empty fingerprint marks an older-format file; it is accepted only if its
                    // V1 signature verifies, and it is then upgraded in place.
                    if (string.IsNullOrEmpty(model.MachineFingerprint))
                    {
                        var oldHmac = ComputeLegacyV1Hmac(model);
                        if (VerifySignatureConstantTime(model.Signature, oldHmac))
                        {
                            // Binding the file to this machine and re-saving it with the V2
                            // signature and an anchor means the next load takes the normal path
                            // below.
                            model.MachineFingerprint = CachedMachineFingerprint;
                            if (model.IsLifetime)
                            {
                                // Lifetime keys that fail verification revert to trial.
                                if (!VerifyLicenseKey(model.LicenseKey ?? string.Empty, model.Email ?? string.Empty))
                                {
                                    model.IsLifetime = false;
                                    model.LicenseKey = null;
                                }
                            }

                            await SaveLicenseAsync(model);
                            await SaveAnchorAsync(model.FirstRunDate, model.LastSeenDateUtc);
                            return (model, false);
                        }
                        return (null, true);
                    }

                    // A file whose fingerprint differs from this machine's is rejected before its
                    // signature is checked.
                    if (model.MachineFingerprint != CachedMachineFingerprint)
                    {
                        return (null, true);
                    }

                    var expectedHmac = ComputeModelHmac(model);
                    if (!VerifySignatureConstantTime(model.Signature, expectedHmac))
                    {
                        return (null, true);
                    }

                    // Even a correctly signed lifetime file must carry a key that verifies against
                    // its stored email.
                    if (model.IsLifetime)
                    {
                        if (string.IsNullOrWhiteSpace(model.LicenseKey) || string.IsNullOrWhiteSpace(model.Email) || !VerifyLicenseKey(model.LicenseKey, model.Email))
                        {
                            return (null, true);
                        }
                    }

                    return (model, false);
                }
                catch
                {
                    return (null, true);
                }
            }
            else
            {
                // With no license file, a new trial takes its dates from a verified anchor, so
                // recreating the file keeps the earlier first-run date; without an anchor both
                // dates are now.
                var anchor = await TryLoadAnchorAsync();
                var firstRun = anchor.HasValue ? anchor.Value.FirstRun : nowUtc;
                var lastSeen = anchor.HasValue ? anchor.Value.LastSeen : nowUtc;

                var newLicense = new LicenseFileModel
                {
                    FirstRunDate = firstRun,
                    LastSeenDateUtc = lastSeen,
                    IsLifetime = false,
                    MachineFingerprint = CachedMachineFingerprint,
                    CloudSyncExpiresAt = firstRun.AddDays(30) // Cloud window maps directly to the 30-day trial limit
                };
                await SaveLicenseAsync(newLicense);
                await SaveAnchorAsync(firstRun, lastSeen);
                return (newLicense, false);
            }
        }

        /// <summary>
        /// Stamps the current fingerprint and recomputes Signature before writing, so callers must
        /// change the model first and save afterwards; the whole file is overwritten.
        /// </summary>
        private async Task SaveLicenseAsync(LicenseFileModel model)
        {
            var filePath = GetLicenseFilePath();
            model.MachineFingerprint = CachedMachineFingerprint;
            model.Signature = ComputeModelHmac(model);
            var json = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(filePath, json);
        }

        /// <summary>
        /// Runs in order: load and verify, check the clock for trials, advance LastSeen, then build
        /// either the lifetime status or the trial status.
        /// </summary>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            var (model, isTampered) = await LoadOrInitLicenseAsync();
            
            if (isTampered || model == null)
            {
                return new LicenseStatus
                {
                    HasAccess = false,
                    IsTrial = false,
                    IsLifetimeLicensed = false,
                    IsTampered = true,
                    IsClockTampered = false,
                    TrialDaysRemaining = 0,
                    CloudSyncExpiresAt = null
                };
            }

            var nowUtc = _utcNowProvider();

            // 1. Check system clock tampering (moved backwards beyond tolerance of 1 hour)
            if (!model.IsLifetime)
            {
                // Allows one hour of backward drift: with LastSeen at 12:00, a clock reading of
                // 11:30 passes but 10:59 sets IsClockTampered. Lifetime licenses skip this check.
                if (nowUtc < model.LastSeenDateUtc.AddHours(-1))
                {
                    return new LicenseStatus
                    {
                        HasAccess = false,
                        IsTrial = true,
                        IsClockTampered = true,
                        IsTampered = false,
                        TrialDaysRemaining = 0,
                        IsLifetimeLicensed = false,
                        CloudSyncExpiresAt = null
                    };
                }
            }

            // Update last seen UTC if clock moved forward
            if (nowUtc > model.LastSeenDateUtc)
            {
                // LastSeen only ever moves forward and is written to both the file and the anchor,
                // so a later backward jump is measured against the newest time seen.
                model.LastSeenDateUtc = nowUtc;
                await SaveLicenseAsync(model);
                await SaveAnchorAsync(model.FirstRunDate, model.LastSeenDateUtc);
            }

            if (model.IsLifetime)
            {
                // For lifetime licenses, cloud sync counts as active while the stored expiry is
                // still in the future.
                return new LicenseStatus
                {
                    HasAccess = true,
                    IsTrial = false,
                    TrialDaysRemaining = 0,
                    IsLifetimeLicensed = true,
                    IsClockTampered = false,
                    IsTampered = false,
                    LicenseKey = model.LicenseKey,
                    LicensedToEmail = model.Email,
                    CloudSyncExpiresAt = model.CloudSyncExpiresAt,
                    HasActiveCloudSync = model.CloudSyncExpiresAt.HasValue && model.CloudSyncExpiresAt.Value > nowUtc
                };
            }

            // Trial Logic
            var expiryDateUtc = model.FirstRunDate.AddDays(30);
            // Rounds partial days up. With first run at noon on day 0 and now at 18:00 on day 10,
            // 19.75 days remain until the noon expiry on day 30, shown as 20. The value is clamped
            // to the range 0 to 30 below.
            var daysRemaining = (int)Math.Ceiling((expiryDateUtc - nowUtc).TotalDays);
            // Access lasts through the exact expiry instant; after that, days remaining is
            // reported as 0 and the cloud expiry as null.
            var isActive = nowUtc <= expiryDateUtc;

            return new LicenseStatus
            {
                HasAccess = isActive,
                IsTrial = true,
                IsClockTampered = false,
                IsTampered = false,
                TrialDaysRemaining = isActive ? Math.Max(0, Math.Min(30, daysRemaining)) : 0,
                IsLifetimeLicensed = false,
                CloudSyncExpiresAt = isActive ? expiryDateUtc : null,
                HasActiveCloudSync = isActive && expiryDateUtc > nowUtc
            };
        }

        /// <summary>
        /// The key is verified before any file is touched, so a bad key leaves the stored state
        /// unchanged.
        /// </summary>
        public async Task<bool> ActivateLicenseKeyAsync(string licenseKey, string email)
        {
            if (!VerifyLicenseKey(licenseKey, email))
            {
                return false;
            }

            var cleanKey = licenseKey.Trim().ToUpperInvariant();
            // The email is stored trimmed but in its original case; the signature and key checks
            // lowercase it themselves.
            var cleanEmail = email.Trim();
            var nowUtc = _utcNowProvider();

            // Loads first to carry over the existing first-run date; if the current file is
            // rejected, the model is null and the first run restarts at now.
            var currentState = await LoadOrInitLicenseAsync();
            var firstRun = currentState.Model?.FirstRunDate ?? nowUtc;

            var model = new LicenseFileModel
            {
                FirstRunDate = firstRun,
                LastSeenDateUtc = nowUtc,
                IsLifetime = true,
                LicenseKey = cleanKey,
                Email = cleanEmail,
                MachineFingerprint = CachedMachineFingerprint,
                CloudSyncExpiresAt = nowUtc.AddYears(1) // Cloud sync runs for 12 months from activation
            };
            await SaveLicenseAsync(model);
            // The anchor gets the kept first run and uses the activation time as last seen.
            await SaveAnchorAsync(firstRun, nowUtc);
            return true;
        }

        /// <summary>
        /// Deletes both files but leaves any registry anchor values in place.
        /// </summary>
        public async Task ClearLicenseAsync()
        {
            var filePath = GetLicenseFilePath();
            var anchorPath = GetAnchorFilePath();
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            if (File.Exists(anchorPath))
            {
                File.Delete(anchorPath);
            }
            // Recreates a trial straight away; on Windows with the default path, the surviving
            // registry anchor gives the new trial its earlier first-run date.
            await LoadOrInitLicenseAsync();
        }
    }
}
