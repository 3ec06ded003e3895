/*
 * Turns DER certificate bytes into PEM text: the Base64 body is split into 64-character lines
 * between the BEGIN and END CERTIFICATE markers.
 */
using System.Text;

namespace ConnectAudit.Desktop;

/// <summary>PEM framing for a single X.509 certificate (DER only — never exports private keys).</summary>
internal static class PemEncoding
{
    internal static string WrapCertificate(ReadOnlySpan<byte> der)
    {
        var base64 = Convert.ToBase64String(der);
        var sb = new StringBuilder();
        sb.AppendLine("-----BEGIN CERTIFICATE-----");
        // Each line holds 64 characters and the last holds the remainder; for example, a
        // 100-character Base64 string gives lines of 64 and 36.
        for (var i = 0; i < base64.Length; i += 64)
        {
            var len = Math.Min(64, base64.Length - i);
            sb.AppendLine(base64.AsSpan(i, len).ToString());
        }

        // No newline follows the END marker.
        sb.Append("-----END CERTIFICATE-----");
        return sb.ToString();
    }
}
