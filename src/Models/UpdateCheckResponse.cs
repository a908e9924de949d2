/*
 * Describes an update check. UpdateCheckResponse mirrors the JSON reply, with each property bound
 * to an explicit key. UpdateCheckResult carries the same fields plus CurrentVersion for callers.
 */
using System.Text.Json.Serialization;

namespace PackagingRecorderWin.Models
{
    // HTTP DTOs
    public class UpdateCheckResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("hasUpdate")]
        public bool HasUpdate { get; set; }

        /// <summary>
        /// Defaults to an empty string, so an absent key yields "" rather than null; Sha256 and
        /// Message have no default and stay null when their keys are missing.
        /// </summary>
        [JsonPropertyName("latestVersion")]
        public string LatestVersion { get; set; } = string.Empty;

        [JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; }

        [JsonPropertyName("fileSize")]
        public long FileSize { get; set; }

        [JsonPropertyName("releaseNotes")]
        public string ReleaseNotes { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; }
    }

    // Service result DTOs
    public class UpdateCheckResult
    {
        public bool Success { get; set; }
        public bool HasUpdate { get; set; }
        /// <summary>
        /// The only field here with no counterpart in the reply class.
        /// </summary>
        public string CurrentVersion { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public bool Mandatory { get; set; }
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; }
        public long FileSize { get; set; }
        public string ReleaseNotes { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the reply's Message, this starts as an empty string.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
