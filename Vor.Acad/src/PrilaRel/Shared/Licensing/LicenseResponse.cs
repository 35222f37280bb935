using System;
using System.Text.Json.Serialization;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>The licence server's answer; Error holds a LicenseErrors code when it refuses.</summary>
    internal sealed class LicenseResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter<LicenseKind>))]
        public LicenseKind Kind { get; set; }
        public DateTimeOffset? Expires { get; set; }

        public static LicenseResponse Failed(string message) => new() { Message = message };
    }
}
