/*
 * Defines the license data shapes. ActivationResponse and CheckResponse mirror JSON replies, and
 * ActivationResult and CheckResult are what a service hands back. LicenseInfo holds one machine's
 * license key, machine code, and its activation, last-check and expiry times. The reply classes
 * carry dates as strings, while the result and info classes use DateTime.
 */
using System.Text.Json.Serialization;

namespace PackagingRecorderWin.Models
{
    // HTTP DTOs
    public class ActivationResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        /// <summary>
        /// Kept as raw text and nullable, so a reply that omits the key leaves it null.
        /// </summary>
        [JsonPropertyName("expiryDate")]
        public string? ExpiryDate { get; set; }

        [JsonPropertyName("alreadyActivated")]
        public bool AlreadyActivated { get; set; }
    }

    /// <summary>
    /// This class has no JsonPropertyName attributes, so how these names match JSON keys depends on
    /// the serializer options used where it is read.
    /// </summary>
    public class CheckResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool Valid { get; set; }
        public string LicenseKey { get; set; }
        public string CustomerName { get; set; }
        public string Email { get; set; }
        public string ExpiryDate { get; set; }
        public int DaysRemaining { get; set; }
        public string ActivatedDate { get; set; }
        public int MaxMachines { get; set; }
        /// <summary>
        /// Defaults to 1, and System.Text.Json leaves that value in place when the reply lacks a
        /// matching key; CheckResult and LicenseInfo use the same default.
        /// </summary>
        public int MaxStations { get; set; } = 1;
        public int UsedMachines { get; set; }
        public bool Activated { get; set; }
        public bool Expired { get; set; }
    }

    // Service result DTOs
    public class ActivationResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool AlreadyActivated { get; set; }
    }

    public class CheckResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Nullable, unlike ActivationResult.ExpiryDate, so a check result can carry no expiry at
        /// all.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public int DaysRemaining { get; set; }
        public bool IsOffline { get; set; }

        // Banner thông tin bản quyền
        public string LicenseKey { get; set; }
        public string CustomerName { get; set; }
        public int MaxMachines { get; set; }
        public int MaxStations { get; set; } = 1;
    }

    public class LicenseInfo
    {
        public string LicenseKey { get; set; }
        public string MachineCode { get; set; }
        public DateTime ActivatedDate { get; set; }
        public DateTime LastCheck { get; set; }
        public DateTime ExpiryDate { get; set; }

        // Banner thông tin bản quyền
        public string CustomerName { get; set; }
        public int MaxMachines { get; set; }
        public int MaxStations { get; set; } = 1;
    }
}
