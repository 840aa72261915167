/*
 * Adds string helpers for enum display names and truncation, and a connectivity test on
 * NetworkAccess.
 */
using System.Text.RegularExpressions;
using Microsoft.Maui.Networking;

namespace WelveRio.Misc;

internal static partial class ExtensionMethods
{
    [GeneratedRegex("([a-z])([A-Z])", RegexOptions.Compiled)]
    private static partial Regex GetSnakeCaseRegEx();
    public static string ToDisplayString(this Enum enumValue)
    {
        // Inserts a space at each lowercase-to-uppercase boundary, e.g. PickUpNow becomes "Pick Up
        // Now".
        return GetSnakeCaseRegEx().Replace(enumValue.ToString(), "$1 $2");
    }

    public static string? Truncate(this string value, int maxLength)
    {
        if (maxLength <= 0) return value;
        // The result keeps maxLength characters including the ellipsis, so "abcdef" with 4 gives
        // "abc…"; a null value is returned as null.
        return value?.Length > maxLength ? value[..(maxLength - 1)] + "…" : value;
    }

    public static bool IsNetworkConnected(this NetworkAccess networkAccess)
    {
        return networkAccess == NetworkAccess.Internet || networkAccess == NetworkAccess.ConstrainedInternet;
    }
}
