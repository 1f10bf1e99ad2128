/*
 * Uses reflection over Translation to gather every string and byte[] property except Culture and
 * LanguageCode, then checks that each has a value. It also scans every C# file under the
 * solution's src folder for string.Format calls whose format is one of these texts, and compares
 * the highest placeholder index with the number of arguments passed. Texts is built once and
 * shared by both tests; static properties are read without an instance, others from a new
 * Translation.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using ALDENO.Translations;

namespace ALDENO.Tests.Rules;

/// <summary>The texts: every resource resolves, and each text takes the arguments its format calls pass.</summary>
public partial class TextsTests
{
    /// <summary>
    /// Non-public and static members are included, so internal or static text properties are found
    /// too.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static readonly Dictionary<string, object?> Texts = typeof(Translation).GetProperties(Members)
        .Where(p => p.PropertyType == typeof(string) || p.PropertyType == typeof(byte[]))
        .Where(p => p.Name is not ("Culture" or "LanguageCode"))
        .ToDictionary(p => p.Name, p => p.GetValue(p.GetMethod!.IsStatic ? null : new Translation()));

    [Fact]
    public void EveryTextAndCommandDescriptionHasAValue()
    {
        // CommandDescription is looked up by name in the same assembly, and its string properties
        // are read as static ones.
        var descriptions = typeof(Translation).Assembly.GetType("ALDENO.Translations.CommandDescription")!
            .GetProperties(Members).Where(p => p.PropertyType == typeof(string));

        Assert.All(Texts, t => Assert.False(t.Value is null or "", t.Key));
        Assert.All(descriptions, p => Assert.False(string.IsNullOrWhiteSpace((string?)p.GetValue(null)), p.Name));
        // This help screen is the one entry expected to be stored as bytes.
        Assert.IsType<byte[]>(Texts["Help_permissions_screen"]);
    }

    [Fact]
    public void EveryFormatCallPassesTheArgumentsItsTextNeeds()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ALDENO.sln"))) root = Path.GetDirectoryName(root)!;
        var calls = 0;
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories))
        {
            var code = File.ReadAllText(file);
            foreach (Match call in FormatCall().Matches(code))
            {
                // Format calls whose last name is not a known string text are skipped.
                if (Texts.GetValueOrDefault(call.Groups[1].Value) is not string text) continue;
                // Escaped braces are removed first, and the count needed is the highest index plus
                // one, so "{0} vs {2:N}" needs 3 and a text with no placeholders needs 0.
                var needed = Placeholder().Matches(text.Replace("{{", "").Replace("}}", "")).Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                Assert.True(needed <= CountArguments(code, call.Index + call.Length), $"{Path.GetFileName(file)}: {call.Groups[1].Value} needs {needed} arguments");
                calls++;
            }
        }
        // Requiring over 100 checked calls keeps the test from passing when the regex matches
        // nothing.
        Assert.True(calls > 100);
    }

    /// <summary>The arguments after the format, counted from just after its comma to the closing parenthesis.</summary>
    private static int CountArguments(string code, int at)
    {
        // Count starts at 1 because the scan begins just after the comma that follows the format,
        // where the first argument already begins.
        int depth = 0, count = 1;
        for (var i = at; ; i++)
        {
            var c = code[i];
            if (c is '"' or '\'')
            {
                // String and char literals are skipped, and so are their backslash escapes, so
                // brackets and commas inside them are not counted.
                for (i++; code[i] != c; i++) if (code[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) return count;
            else if (c == ',' && depth == 0) count++;
        }
    }

    /// <summary>
    /// Group 1 is the last identifier of a dotted chain such as Translation.Name, whose links may
    /// contain parentheses.
    /// </summary>
    [GeneratedRegex(@"\bstring\.Format\(\s*(?:[\w()]+\.)*(\w+)\s*,")]
    private static partial Regex FormatCall();

    /// <summary>
    /// Matches an index placeholder with an optional alignment and an optional format string.
    /// </summary>
    [GeneratedRegex(@"\{(\d+)(?:,[^}]*)?(?::[^}]*)?\}")]
    private static partial Regex Placeholder();
}
