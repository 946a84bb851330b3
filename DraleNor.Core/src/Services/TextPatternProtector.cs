/*
 * Decides whether text must be left uncorrected. It returns true for blank or all-digit input, web
 * or FTP URLs, emails, Windows or Unix paths and IP addresses. It also returns true for version
 * strings, code-like fragments, text starting with '#' or '@', and a fixed list of command words.
 * The checks run in order and the first hit returns.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace DraleNor.Core.Services;

public sealed partial class TextPatternProtector
{
    private static readonly string[] CommandWords = [
        "npm", "npx", "git", "dotnet", "docker", "kubectl", "const", "let", "var", "class", "public",
        "private", "using", "sudo", "ssh", "cd", "mkdir", "powershell", "cmd", "http", "https", "ftp", "www"
    ];

    public bool IsProtected(string text)
    {
        var value = text.Trim();
        // Whitespace-only input also counts as protected.
        if (string.IsNullOrWhiteSpace(value) || value.All(char.IsDigit)) return true;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "ftp") return true;
        if (EmailRegex().IsMatch(value) || WindowsPathRegex().IsMatch(value) || UnixPathRegex().IsMatch(value)) return true;
        // The brackets are trimmed so a bracketed IPv6 form such as "[::1]" still parses.
        if (IPAddress.TryParse(value.Trim('[', ']'), out _)) return true;
        if (VersionRegex().IsMatch(value) || CodeRegex().IsMatch(value)) return true;
        if (value.StartsWith('#') || value.StartsWith('@')) return true;
        // A command word matches on its own or when followed by a space, so "git status" is
        // protected but "gitlab" is not.
        return CommandWords.Contains(value, StringComparer.OrdinalIgnoreCase) || CommandWords.Any(command => value.StartsWith(command + " ", StringComparison.OrdinalIgnoreCase));
    }

    [GeneratedRegex("^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();
    [GeneratedRegex("^(?:[A-Za-z]:\\\\|\\\\\\\\)[^\\r\\n]+$", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathRegex();
    [GeneratedRegex("^(?:\\./|\\.\\./|/)[^\\s]+$", RegexOptions.CultureInvariant)]
    private static partial Regex UnixPathRegex();
    [GeneratedRegex("^v?\\d+(?:\\.\\d+){1,4}(?:[-+][\\w.-]+)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex VersionRegex();
    /// <summary>
    /// Most alternatives are unanchored and match anywhere. So any text with a brace, an angle
    /// bracket, "=&gt;", or a dot between word characters counts as code; "file.txt" and "e.g" are
    /// both protected.
    /// </summary>
    [GeneratedRegex("(?:[{}<>]|=>|==|!=|&&|\\|\\||^--|^/\\w|\\w+\\(.*\\)|\\w+\\.\\w+)", RegexOptions.CultureInvariant)]
    private static partial Regex CodeRegex();
}
