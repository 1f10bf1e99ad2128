/*
 * Turns language codes into CultureInfo objects for single players, hands, Telegram users and
 * whole groups of them. Every overload ends in the string version, where a null code gives the
 * invariant culture. Single-owner overloads fall back first to the given default and then to
 * AldenoConfiguration.LanguageCode. Group overloads use their one shared code, or the passed
 * default when the codes differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Helpers;

public static class CultureInfoHelper
{
    public static CultureInfo GetCultureInfo(string languageCode)
    {
        // A non-null code goes straight to the CultureInfo constructor, which throws
        // CultureNotFoundException for a name it does not know.
        return languageCode != null ? new CultureInfo(languageCode) : CultureInfo.InvariantCulture;
    }

    public static CultureInfo GetCultureInfo(this PlayerHand user, string defaultLanguageCode = null)
    {
        defaultLanguageCode ??= AldenoConfiguration.LanguageCode;

        // Because of the null-conditional, a null user and a user with no code both fall through
        // to the default, so they get the same culture.
        return GetCultureInfo(user?.LanguageCode ?? defaultLanguageCode);
    }

    public static CultureInfo GetCultureInfo(this PlayerModel user, string defaultLanguageCode = null)
    {
        defaultLanguageCode ??= AldenoConfiguration.LanguageCode;

        return GetCultureInfo(user?.LanguageCode ?? defaultLanguageCode);
    }

    public static CultureInfo GetCultureInfo(this HandModel hand, string defaultLanguageCode = null)
    {
        defaultLanguageCode ??= AldenoConfiguration.LanguageCode;

        return GetCultureInfo(hand?.LanguageCode ?? defaultLanguageCode);
    }

    public static CultureInfo GetCultureInfo(this Telegram.Bot.Types.User user, string defaultLanguageCode = null)
    {
        defaultLanguageCode ??= AldenoConfiguration.LanguageCode;

        return GetCultureInfo(user?.LanguageCode ?? defaultLanguageCode);
    }

    public static CultureInfo GetCultureInfo(IEnumerable<GameModel> games, string defaultLanguageCode)
    {
        // Both hands of every game count. For games en/en and en/de the set is {en, de}, which is
        // two codes, so the passed default wins. A null code counts as its own value, and a null
        // default here gives the invariant culture without consulting the configuration.
        var languages = games.Select(game => game.PlayerHand1.LanguageCode).Union(games.Select(game => game.PlayerHand2.LanguageCode)).Distinct();
        if (languages.Count() > 1)
        {
            return GetCultureInfo(defaultLanguageCode);
        }

        // Here there is at most one code. An empty input yields null and so the invariant culture.
        return GetCultureInfo(languages.FirstOrDefault());
    }

    public static CultureInfo GetCultureInfo(GameModel game, string defaultLanguageCode)
    {
        return GetCultureInfo([game], defaultLanguageCode);
    }

    public static CultureInfo GetCultureInfo(IEnumerable<PlayerHand> users, string defaultLanguageCode)
    {
        var languages = users.Select(user => user.LanguageCode).Distinct();
        if (languages.Count() > 1)
        {
            return GetCultureInfo(defaultLanguageCode);
        }

        return GetCultureInfo(languages.FirstOrDefault());
    }

    public static CultureInfo GetCultureInfo(IEnumerable<PlayerModel> users, string defaultLanguageCode)
    {
        var languages = users.Select(user => user.LanguageCode).Distinct();
        if (languages.Count() > 1)
        {
            return GetCultureInfo(defaultLanguageCode);
        }

        return GetCultureInfo(languages.FirstOrDefault());
    }

    public static CultureInfo GetCultureInfo(IEnumerable<HandModel> users, string defaultLanguageCode)
    {
        var languages = users.Select(user => user.LanguageCode).Distinct();
        if (languages.Count() > 1)
        {
            return GetCultureInfo(defaultLanguageCode);
        }

        return GetCultureInfo(languages.FirstOrDefault());
    }
}
