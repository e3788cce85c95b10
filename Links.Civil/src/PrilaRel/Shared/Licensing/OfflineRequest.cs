/*
 * Converts an activation request to and from a text block. The fields go as key=value lines after
 * a header line, are UTF-8 encoded and base64-wrapped at 64 characters between BEGIN and END
 * markers. Parse reverses this and tolerates CRLF line ends and text around the markers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Текстовый файл, которым обмениваются при офлайн-активации. Тело запроса записано в base64 между строками-маркерами.
    /// </summary>
    internal static class OfflineRequest
    {
        const string Begin = "-----BEGIN PRILAREL ACTIVATION REQUEST-----";
        const string End = "-----END PRILAREL ACTIVATION REQUEST-----";
        const string Header = "PRILAREL-REQUEST 1";

        /// <summary>Собрать файл с запросом.</summary>
        public static string Create(ActivationRequest r)
        {
            string body = Header + "\n" +
                          "product=" + r.Product + "\n" +
                          "key=" + r.Key + "\n" +
                          "machine=" + r.Machine + "\n" +
                          "version=" + r.ClientVersion + "\n";
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
            StringBuilder sb = new StringBuilder(Begin).Append('\n');
            // Cuts the base64 into 64-character lines; for example 150 characters give lines of
            // 64, 64 and 22.
            for (int i = 0; i < b64.Length; i += 64)
            {
                int n = Math.Min(64, b64.Length - i);
                sb.Append(b64, i, n).Append('\n');
            }
            sb.Append(End).Append('\n');
            return sb.ToString();
        }

        /// <summary>Прочитать файл с запросом; null, если файл не разобрать.</summary>
        public static ActivationRequest Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int begin = text.IndexOf(Begin, StringComparison.Ordinal);
            int end = text.IndexOf(End, StringComparison.Ordinal);
            // Only the first BEGIN and first END count; a missing marker, or END before BEGIN,
            // yields null.
            if (begin < 0 || end < begin) return null;
            // Line breaks are removed before decoding, so wrapping width and CRLF versus LF do not
            // matter.
            string content = text.Substring(begin + Begin.Length, end - begin - Begin.Length)
                .Replace("\r", "").Replace("\n", "").Trim();
            string body;
            try { body = Encoding.UTF8.GetString(Convert.FromBase64String(content)); }
            catch (FormatException) { return null; }
            string[] lines = body.Split('\n');
            // The header must be the exact first line, which rejects other formats or header
            // versions.
            if (lines.Length < 2 || lines[0] != Header) return null;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                // eq > 0 skips lines without '=' and the empty line left by the trailing newline;
                // values split at the first '=', and a repeated key keeps its last value.
                if (eq > 0) fields[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1);
            }
            string product, key, machine, version;
            fields.TryGetValue("product", out product);
            fields.TryGetValue("key", out key);
            fields.TryGetValue("machine", out machine);
            fields.TryGetValue("version", out version);
            // Fields absent from the body stay null in the result, so callers must check each one.
            return new ActivationRequest { Product = product, Key = key, Machine = machine, ClientVersion = version };
        }
    }
}
