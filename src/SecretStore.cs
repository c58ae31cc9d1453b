/*
 * Stores strings with a prefix tag. When DPAPI is available they are encrypted for the current
 * user; otherwise they are kept as plain Base64 of the UTF-8 bytes. Unprotect reverses the
 * encoding by prefix and returns empty for blank input.
 */
using System.Security.Cryptography;
using System.Text;

internal static class SecretStore
{
    private const string DpapiPrefix = "dpapi:";
    private const string PlainPrefix = "plain:";

    public static string Protect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var data = Encoding.UTF8.GetBytes(value);
        try
        {
            var protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return DpapiPrefix + Convert.ToBase64String(protectedData);
        }
        catch
        {
            return PlainPrefix + Convert.ToBase64String(data);
        }
    }

    public static string Unprotect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        try
        {
            if (value.StartsWith(DpapiPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var encoded = value[DpapiPrefix.Length..];
                var data = ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }

            if (value.StartsWith(PlainPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value[PlainPrefix.Length..]));
            }
        }
        catch
        {
            // Malformed Base64, or a DPAPI blob from another user or machine, yields empty instead
            // of an exception.
            return "";
        }

        // A value with neither prefix comes back unchanged, so "abc" stays "abc".
        return value;
    }
}
