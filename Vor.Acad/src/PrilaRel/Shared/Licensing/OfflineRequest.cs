/*
 * Packs an activation request into a text block for copy and paste, and reads one back. Create
 * writes a header line and four key=value lines, encodes that text as UTF-8 base64, and wraps it
 * at 64 characters between begin and end marker lines. Parse finds the markers, strips the line
 * breaks, decodes, checks the header and reads the fields by name. Parse returns null for any
 * block it cannot read, and a field missing from the body comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Activation request packed into a text block that can be copied and pasted.</summary>
    internal static class OfflineRequest
    {
        private const string Begin = "-----BEGIN PRILAREL ACTIVATION REQUEST-----";
        private const string End = "-----END PRILAREL ACTIVATION REQUEST-----";
        private const string Header = "PRILAREL-REQUEST 1";

        public static string Create(ActivationRequest request)
        {
            // The trailing newline leaves an empty last element after Split in Parse, and Parse
            // skips it because it has no '='.
            string body = Header + "\nproduct=" + request.Product + "\nkey=" + request.Key
                + "\nmachine=" + request.Machine + "\nversion=" + request.ClientVersion + "\n";
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
            var text = new StringBuilder(Begin).Append('\n');
            // Writes the base64 in 64-character lines; for example, 150 characters become lines of
            // 64, 64 and 22.
            for (int pos = 0; pos < encoded.Length; pos += 64)
                text.Append(encoded, pos, Math.Min(64, encoded.Length - pos)).Append('\n');
            return text.Append(End).Append('\n').ToString();
        }

        public static ActivationRequest Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int start = text.IndexOf(Begin, StringComparison.Ordinal);
            int end = text.IndexOf(End, StringComparison.Ordinal);
            // Both markers must be present, with End after Begin. A missing End gives -1, and the
            // method returns null.
            if (start < 0 || end < start) return null;

            // Removes both CR and LF so that CRLF and LF line endings alike leave one contiguous
            // base64 string.
            string encoded = text.Substring(start + Begin.Length, end - start - Begin.Length)
                .Replace("\r", "").Replace("\n", "").Trim();
            string body;
            // Malformed base64 throws FormatException, which becomes a null result instead of an
            // error.
            try { body = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
            catch (FormatException) { return null; }

            string[] lines = body.Split('\n');
            // The first decoded line must equal the header exactly.
            if (lines.Length < 2 || lines[0] != Header) return null;

            var fields = new Dictionary<string, string>();
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                // The check eq > 0 skips lines without '=' and lines whose name would be empty. A
                // value keeps everything after the first '=', and a repeated name keeps its last
                // value.
                if (eq > 0) fields[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1);
            }
            // TryGetValue leaves absent fields null, so an incomplete body still yields a request
            // with null members.
            fields.TryGetValue("product", out var product);
            fields.TryGetValue("key", out var key);
            fields.TryGetValue("machine", out var machine);
            fields.TryGetValue("version", out var version);
            return new ActivationRequest { Product = product, Key = key, Machine = machine, ClientVersion = version };
        }
    }
}
