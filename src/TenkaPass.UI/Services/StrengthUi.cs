/*
 * Turns a password into meter data from the core generator's entropy estimate, and turns an
 * optional timestamp into a short relative phrase.
 */
using TenkaPass.Core.Services;

namespace TenkaPass.UI.Services;

/// <summary>
/// Display helpers for password strength and relative timestamps.
/// </summary>
public static class StrengthUi
{
    /// <summary>Returns a 0–100 score, a strength label and a colour for the meter.</summary>
    public static (int Score, string Label, string Color) Evaluate(string password)
    {
        var bits = PasswordGenerator.EstimateEntropyBits(password);
        // Entropy bits are clamped to 0–100 and truncated, so 112.5 bits gives 100 and 37.9 gives
        // 37.
        var score = (int)Math.Clamp(bits, 0d, 100d);
        // Arms are tried from the top, so 50 bits passes the first two thresholds and takes the
        // third colour.
        var color = bits switch
        {
            < 28d => "#ff7086",
            < 45d => "#ffb86b",
            < 60d => "#ffc857",
            < 80d => "#67d9ff",
            _ => "#43e0a0",
        };
        return (score, PasswordGenerator.DescribeStrength(bits), color);
    }

    public static string FormatRelative(DateTimeOffset? value)
    {
        if (value is null) return "never";
        var age = DateTimeOffset.UtcNow - value.Value;
        // A timestamp ahead of the clock gives a negative age, which also lands here.
        if (age < TimeSpan.FromSeconds(45)) return "just now";
        if (age < TimeSpan.FromMinutes(2)) return "a minute ago";
        // Counts truncate, so 150 seconds reads "2 minutes ago".
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} minutes ago";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} hours ago";
        if (age < TimeSpan.FromDays(7)) return $"{(int)age.TotalDays} days ago";
        return value.Value.ToLocalTime().ToString("d MMM yyyy");
    }
}
