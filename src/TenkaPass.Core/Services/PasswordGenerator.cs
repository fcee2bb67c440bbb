using System.Security.Cryptography;

namespace TenkaPass.Core.Services;

public sealed class PasswordOptions
{
    public int Length { get; set; } = 20;
    public bool Lowercase { get; set; } = true;
    public bool Uppercase { get; set; } = true;
    public bool Digits { get; set; } = true;
    public bool Symbols { get; set; } = true;
    public bool AvoidAmbiguous { get; set; }
}

/// <summary>Random passwords from the platform's cryptographic RNG, and a rough strength estimate.</summary>
public static class PasswordGenerator
{
    private const string Lower = "abcdefghijklmnopqrstuvwxyz";
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Digit = "0123456789";
    private const string Symbol = "!@#$%^&*()-_=+[]{};:,.?/~";
    private const string Ambiguous = "Il1O0o|`'\"";

    public static string Generate(PasswordOptions options)
    {
        var sets = new List<string>();
        if (options.Lowercase) sets.Add(Lower);
        if (options.Uppercase) sets.Add(Upper);
        if (options.Digits) sets.Add(Digit);
        if (options.Symbols) sets.Add(Symbol);
        // With nothing ticked, letters and digits are still better than an empty password.
        if (sets.Count == 0) sets.AddRange([Lower, Upper, Digit]);
        if (options.AvoidAmbiguous)
            sets = sets.Select(s => new string(s.Where(c => !Ambiguous.Contains(c)).ToArray())).ToList();

        var length = Math.Max(1, options.Length);
        var pool = string.Concat(sets);
        var chars = new char[length];
        for (var i = 0; i < length; i++)
            chars[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        // One character of each ticked set, at random places, as far as the length allows.
        var places = Enumerable.Range(0, length).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray();
        for (var i = 0; i < sets.Count && i < length; i++)
            chars[places[i]] = sets[i][RandomNumberGenerator.GetInt32(sets[i].Length)];
        return new string(chars);
    }

    /// <summary>Length times log2 of the pool of the character classes the password uses.</summary>
    public static double EstimateEntropyBits(string? password)
    {
        if (string.IsNullOrEmpty(password)) return 0;
        var pool = 0;
        if (password.Any(char.IsAsciiLetterLower)) pool += 26;
        if (password.Any(char.IsAsciiLetterUpper)) pool += 26;
        if (password.Any(char.IsAsciiDigit)) pool += 10;
        if (password.Any(c => !char.IsAsciiLetterOrDigit(c))) pool += 33;
        return password.Length * Math.Log2(pool);
    }

    public static string DescribeStrength(double bits) => bits switch
    {
        < 28d => "Very weak",
        < 45d => "Weak",
        < 60d => "Fair",
        < 80d => "Strong",
        _ => "Very strong",
    };
}
