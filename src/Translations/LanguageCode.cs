/*
 * Lists language codes as lowercase two-letter member names, so ToString yields the code itself.
 */
namespace ALDENO.Translations;

public enum LanguageCode
{
    en,
    ru,
    pl,
    ar
}
