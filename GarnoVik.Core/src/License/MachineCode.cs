/*
 * Derives a short, stable machine code from fingerprint parts by hashing them. Same gives a
 * lenient comparison for codes typed or stored in varying formats.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GarnoVik.Core.License;

/// <summary>机器码：由设备指纹算出的短码（XXXX-XXXX-XXXX-XXXX），授权码里的 mc 与它比对。</summary>
public static class MachineCode
{
    /// <summary>设备指纹各段 → 机器码；指纹为空返回 ""（视为未读到）。</summary>
    public static string Of(params string[] deviceParts)
    {
        string joined = deviceParts == null ? "" : string.Join("|", deviceParts).Trim();
        // Parts that are all blank, such as ("", " "), join to "| " and reduce to empty here, so
        // no hash is made.
        if (joined.Trim('|').Trim().Length == 0) return "";
        byte[] h;
        using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
        var sb = new StringBuilder(19);
        for (int i = 0; i < 8; i++)
        {
            // Dashes go before bytes 2, 4 and 6, so eight bytes give sixteen hex digits in four
            // groups: nineteen characters in all.
            if (i > 0 && i % 2 == 0) sb.Append('-');
            sb.Append(h[i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>两个机器码是否同一台机器（忽略大小写、空白与分隔符）；任一为空不算相同。</summary>
    public static bool Same(string a, string b)
    {
        string x = Norm(a), y = Norm(b);
        return x.Length > 0 && x == y;
    }

    private static string Norm(string s)
    {
        if (s == null) return "";
        var sb = new StringBuilder(s.Length);
        // Only letters and digits survive, upper-cased, so "ab12-cd34" equals "AB12CD34".
        foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }
}
