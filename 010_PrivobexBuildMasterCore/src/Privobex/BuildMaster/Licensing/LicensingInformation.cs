using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Licensing;

namespace Privobex.BuildMaster.Licensing
{
    /// <summary>
    /// The state of the stored licence key and activation code (<see cref="BuildMasterConfig.Licensing"/>), checked by
    /// <see cref="LicenseValidator"/>. Without a verified key the product is unlicensed.
    /// </summary>
    public sealed class LicensingInformation
    {
        private static readonly HttpClient http = new();

        private LicensingInformation(string rawKey, string activationCode)
        {
            this.RawLicenseKey = rawKey;
            this.ActivationCode = activationCode;
            this.LicenseKey = LicenseValidator.TryReadKey(rawKey, out var error);
            this.LicenseKeyStatusDescription = error ?? (this.IsLicenseKeyExpired ? "The license key has expired." : "The license key is valid.");
            this.IsActivationCodeValid = this.LicenseKey != null && LicenseValidator.IsActivationCodeValid(rawKey, activationCode);
            this.ActivationCodeStatusDescription = this.IsActivationCodeValid ? "Activated."
                : string.IsNullOrWhiteSpace(activationCode) ? "Not activated." : "The activation code is not valid for this key and machine.";
        }

        public static LicensingInformation Current => new(BuildMasterConfig.Licensing.Key, BuildMasterConfig.Licensing.ActivationCode);

        public string RawLicenseKey { get; }
        /// <summary>The verified key; null when there is none.</summary>
        public BuildMasterLicenseKey LicenseKey { get; }
        public bool IsLicenseKeyValid => this.LicenseKey != null;
        public bool IsLicenseKeyExpired => this.LicenseKey?.ExpiresDate < DateTime.UtcNow;
        public string LicenseKeyStatusDescription { get; }
        public string ActivationCode { get; }
        public bool IsActivationCodeValid { get; }
        public string ActivationCodeStatusDescription { get; }
        /// <summary>A valid key that is not activated yet, added less than seven days ago.</summary>
        public bool InActivationGracePeriod => this.IsLicenseKeyValid && !this.IsActivationCodeValid
            && DateTime.UtcNow - BuildMasterConfig.Licensing.KeyAddedDate < TimeSpan.FromDays(7);
        public bool IsValid => this.IsLicenseKeyValid && !this.IsLicenseKeyExpired && this.IsActivationCodeValid;

        public static bool IsEnterpriseEdition
        {
            get
            {
                var info = Current;
                return info.IsLicenseKeyValid && !info.IsLicenseKeyExpired
                    && (info.LicenseKey.LicenseType is BuildMasterLicenseType.Trial or BuildMasterLicenseType.Enterprise
                        || info.LicenseKey.LicenseType == BuildMasterLicenseType.Production && !info.LicenseKey.IsBasicEdition);
            }
        }
        public static bool IsFreeEditionOrInvalid
        {
            get
            {
                var info = Current;
                return !info.IsLicenseKeyValid || info.IsLicenseKeyExpired || info.LicenseKey.LicenseType == BuildMasterLicenseType.Free;
            }
        }
        /// <summary>SAML sign-on is an enterprise feature.</summary>
        public static bool IsSamlInclused => IsEnterpriseEdition;

        /// <summary>What the key limits, each with whether this installation keeps to it.</summary>
        public static IEnumerable<LicensableProperty> EnumerateLicensableProperties()
        {
            var key = Current.LicenseKey;
            if (key?.MaxUsers is int maxUsers)
            {
                int users = DB.Context.Default.Security_GetNamedUsers().Count(u => u.Active_Indicator);
                yield return new LicensableProperty("users", $"{users} of {maxUsers} named users", users <= maxUsers);
            }
        }

        /// <summary>Throws <see cref="LicensingException"/> when the installation exceeds what the key allows.</summary>
        public static void ValidateCompliance()
        {
            var failed = EnumerateLicensableProperties().FirstOrDefault(p => !p.Compliant);
            if (failed != null)
                throw new LicensingException("The license key does not allow " + failed.Description + ".");
        }

        /// <summary>Stores an activation code for the current key; throws when it does not activate it on this machine.</summary>
        public static void SetActivationCode(string activationCode)
        {
            if (!LicenseValidator.IsActivationCodeValid(BuildMasterConfig.Licensing.Key, activationCode))
                throw new ActivationException("The activation code is not valid for this key and machine.");
            BuildMasterConfig.Licensing.ActivationCode = activationCode;
        }

        /// <summary>Asks the licence server for an activation code for the current key and this machine.</summary>
        public static async Task AutoActivateAsync()
        {
            var code = await PostAsync("activate", ("licenseKey", BuildMasterConfig.Licensing.Key), ("machineUID", LicenseValidator.MachineUID)).ConfigureAwait(false);
            SetActivationCode(code);
        }

        /// <summary>Asks the licence server for a new key of the given edition; returns the key.</summary>
        public static Task<string> RequestTrialKeyAsync(string emailAddress, string fullName, BuildMasterLicenseType licenseType)
            => PostAsync("request-key", ("emailAddress", emailAddress), ("fullName", fullName), ("licenseType", licenseType.ToString()));

        private static async Task<string> PostAsync(string action, params (string, string)[] fields)
        {
            var url = BuildMasterConfig.ServiceUrls.LicenseServer.TrimEnd('/') + "/" + action;
            using var content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2 ?? string.Empty)));
            using var response = await http.PostAsync(url, content).ConfigureAwait(false);
            var text = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            if (!response.IsSuccessStatusCode || text.Length == 0)
                throw new LicensingException("The license server refused the request (" + (int)response.StatusCode + "): " + text);
            return text;
        }
    }

    public sealed class LicensableProperty(string name, string description, bool compliant)
    {
        public string Name { get; } = name;
        public string Description { get; } = description;
        public bool Compliant { get; } = compliant;
    }
}
