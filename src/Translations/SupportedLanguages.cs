/*
 * Looks up localized display names of LanguageCode values in a Translation, singly or as a
 * dictionary of every enum member.
 */
namespace ALDENO.Translations;

public static class SupportedLanguages
{
    public static string GetName(LanguageCode language, Translation translation)
    {
        return language switch
        {
            LanguageCode.en => translation.Language_En,
            LanguageCode.ru => translation.Language_Ru,
            LanguageCode.ar => translation.Language_Ar,
            LanguageCode.pl => translation.Language_Pl,
            _ => throw new NotImplementedException(),
        };
    }

    public static Dictionary<LanguageCode, string> GetNames(Translation translation)
    {
        var dict = new Dictionary<LanguageCode, string>();
        // One entry per declared enum name.
        foreach (var item in Enum.GetNames<LanguageCode>())
        {
            var lang = Enum.Parse<LanguageCode>(item);
            dict.Add(lang, GetName(lang, translation));
        }

        return dict;
    }
}
