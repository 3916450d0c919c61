using System.Globalization;

namespace ScreenshotCapture.Core.Updates;

/// <summary>
/// Versions of the form "major.minor.patch", each part a non-negative whole number.
/// </summary>
public static class SemVerThreePart
{
    public static bool IsValid(string? version) => TryParse(version, out _);

    /// <summary>
    /// Turns an assembly version such as "1.2.3.0" or "1.2.3+abc" into "1.2.3"; anything else is
    /// returned trimmed, for IsValid to judge.
    /// </summary>
    public static string NormalizeInstalledVersion(string version)
    {
        var text = (version ?? string.Empty).Trim();
        var plus = text.IndexOf('+');
        if (plus >= 0)
        {
            text = text[..plus];
        }

        var parts = text.Split('.');
        return parts.Length == 4 && parts[3] == "0" ? string.Join('.', parts[..3]) : text;
    }

    /// <summary>
    /// Compares two valid versions part by part; an invalid one throws ArgumentException.
    /// </summary>
    public static int Compare(string left, string right)
    {
        if (!TryParse(left, out var a) || !TryParse(right, out var b))
        {
            throw new ArgumentException("Versions must be major.minor.patch.");
        }

        for (var i = 0; i < 3; i++)
        {
            var c = a[i].CompareTo(b[i]);
            if (c != 0)
            {
                return c;
            }
        }

        return 0;
    }

    private static bool TryParse(string? version, out int[] parts)
    {
        parts = new int[3];
        var split = version?.Split('.');
        if (split is null || split.Length != 3)
        {
            return false;
        }

        for (var i = 0; i < 3; i++)
        {
            if (split[i].Length == 0 || !split[i].All(char.IsAsciiDigit) ||
                !int.TryParse(split[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
            {
                return false;
            }
        }

        return true;
    }
}
