// Stand-in for the NickBuhro.Translit package, which is not served here: Cyrillic <-> Latin
// transliteration with the members the bot calls.
using System.Text;

namespace NickBuhro.Translit;

public enum Language
{
    Unknown,
    Russian,
}

public static class Transliteration
{
    private static readonly Dictionary<char, string> CyrillicLatin = new()
    {
        ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "yo",
        ['ж'] = "zh", ['з'] = "z", ['и'] = "i", ['й'] = "j", ['к'] = "k", ['л'] = "l", ['м'] = "m",
        ['н'] = "n", ['о'] = "o", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u",
        ['ф'] = "f", ['х'] = "x", ['ц'] = "c", ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "shh", ['ъ'] = "``",
        ['ы'] = "y'", ['ь'] = "`", ['э'] = "e`", ['ю'] = "yu", ['я'] = "ya",
        ['і'] = "i", ['ї'] = "yi", ['є'] = "ye", ['ґ'] = "g",
    };

    /// <summary>Latin sequences back to Cyrillic, longest first.</summary>
    private static readonly List<KeyValuePair<string, char>> LatinCyrillic = CyrillicLatin
        .Where(p => p.Key is not ('і' or 'ї' or 'є' or 'ґ'))
        .Select(p => KeyValuePair.Create(p.Value, p.Key))
        .OrderByDescending(p => p.Key.Length)
        .ToList();

    /// <summary>
    /// The language argument is ignored in this stub, and its enum has only two values; the package
    /// picks its letter table by language.
    /// </summary>
    public static string CyrillicToLatin(string text, Language language = Language.Unknown)
    {
        var result = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            var lower = char.ToLowerInvariant(c);
            if (!CyrillicLatin.TryGetValue(lower, out var latin))
            {
                result.Append(c);
                continue;
            }
            // Russian has no Ukrainian letters; the same table serves both.
            result.Append(char.IsUpper(c) && latin.Length > 0 ? char.ToUpperInvariant(latin[0]) + latin[1..] : latin);
        }
        return result.ToString();
    }

    public static string LatinToCyrillic(string text, Language language = Language.Unknown)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length;)
        {
            var match = LatinCyrillic.FirstOrDefault(p => string.Compare(text, i, p.Key, 0, p.Key.Length, StringComparison.OrdinalIgnoreCase) == 0);
            if (match.Key is null)
            {
                result.Append(text[i++]);
                continue;
            }
            result.Append(char.IsUpper(text[i]) ? char.ToUpperInvariant(match.Value) : match.Value);
            i += match.Key.Length;
        }
        return result.ToString();
    }
}
