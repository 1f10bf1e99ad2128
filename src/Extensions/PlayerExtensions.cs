/*
 * Builds the HTML names and links shown for players and hands. Display-name selection prefers a
 * custom name, then a confirmed RTTF name reordered with the patronymic dropped, then the stored
 * name. CreateUserLink turns a name into a Telegram link, and DecorateHand wraps links for weak
 * hand types. The decoration templates come from the invariant-culture translation. A few helpers
 * pass Telegram user data to the database service to get or create players and hands.
 */
using System.Globalization;
using NickBuhro.Translit;
using Telegram.Bot.Types;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class PlayerExtensions
{
    /// <summary>
    /// Transliterates Russian Cyrillic to Latin with the NickBuhro.Translit library.
    /// </summary>
    public static string Transliterate(this string value) => Transliteration.CyrillicToLatin(value, Language.Russian);

    public static string ToUserLink(this User user) => CreateUserLink(user.Id, user.Username, user.FullName());

    /// <summary>
    /// An empty displayName counts as absent; when the player has no display name either,
    /// "[UNKNOWN]" is shown.
    /// </summary>
    public static string ToUserLink(this PlayerModel player, string? displayName = null)
    {
        var name = !string.IsNullOrEmpty(displayName) ? displayName : GetDisplayName(player);
        return CreateUserLink(player.TelegramUserId, player.TelegramUsername, name ?? "[UNKNOWN]");
    }

    public static string ToUserLink(this PlayerHand hand, string? customName = null, bool onlyName = false)
    {
        return hand.ToHandModel().ToUserLink(customName, onlyName);
    }

    public static string ToUserLink(this HandModel hand, string? name = null, bool onlyName = false)
    {
        // External hands show the external-player template filled with the RTTF username, with no
        // Telegram link.
        if (hand.IsExternal)
        {
            return DecorateHand(string.Format(TranslationBase.External_player_template, hand.Player.RttfUsername),
                hand.HandType);
        }

        name ??= hand.GetDisplayNameOrLogin();
        // onlyName returns the bare link without the weak-hand decoration.
        return onlyName
            ? CreateUserLink(hand.TelegramUserId, hand.TelegramUsername, name)
            : CreateDecoratedUserLink(hand.TelegramUserId, hand.TelegramUsername, hand.HandType, name);
    }

    private static string CreateDecoratedUserLink(long? telegramUserId, string? telegramUsername, HandType handType, string name)
    {
        return DecorateHand(CreateUserLink(telegramUserId, telegramUsername, name), handType);
    }

    public static string ToHistoryLink(this PlayerHand hand, string botName, string? name = null, bool displayProfileIcon = true)
    {
        return hand.ToHandModel().ToHistoryLink(botName, name, displayProfileIcon);
    }

    /// <summary>
    /// With no name passed and none on the hand, it falls back to the decorated user link.
    /// Otherwise Top_myinfo_link is filled with an optional profile-icon link, botName, the hand id
    /// and the name, and then decorated.
    /// </summary>
    public static string ToHistoryLink(this HandModel hand, string botName, string? name = null, bool displayProfileIcon = true)
    {
        if (name == null && hand.Name == null)
        {
            return hand.ToUserLink();
        }

        // Templates and icons come from the invariant-culture translation, not from any player's
        // language.
        var translation = Helper.GetTranslation(CultureInfo.InvariantCulture);
        name ??= hand.GetDisplayNameRTL();
        // External hands get only the profile-icon link. For other hands the icon slot is filled
        // only when a Telegram user id exists and displayProfileIcon is true; otherwise it is
        // empty.
        var playerLink = hand.IsExternal
            ? hand.ToUserLink(translation.IconProfile, onlyName: true)
            : string.Format(translation.Top_myinfo_link,
                hand.TelegramUserId.HasValue && displayProfileIcon
                    ? hand.ToUserLink(translation.IconProfile, onlyName: true)
                    : string.Empty, botName, hand.Id, name);
        return DecorateHand(playerLink, hand.HandType);
    }

    public static string GetDisplayNameRTL(this PlayerHand hand) => CreateDisplayNameRTL(hand.Name, hand.TelegramUsername);

    public static string GetDisplayNameRTL(this HandModel hand) => CreateDisplayNameRTL(hand.Player.GetDisplayName(), hand.TelegramUsername);

    private static string CreateDisplayNameRTL(string? name, string? telegramUsername)
    {
        if (name == null && telegramUsername == null)
        {
            return "[undefined]";
        }

        return !string.IsNullOrWhiteSpace(name)
            ? "&#x200e;" + System.Web.HttpUtility.HtmlEncode(name) + "&#x200e;"
            : "@" + telegramUsername;
    }

    /// <summary>
    /// Priority: CustomName, then the RTTF name when the profile is confirmed and UseRttfName is
    /// set, then Name, which may be null.
    /// </summary>
    public static string? GetDisplayName(this PlayerModel player)
    {
        var displayName = player.CustomName;
        if (displayName == null)
        {
            if (player is not { IsRttfProfileConfirmed: true, UseRttfName: true })
            {
                return player.Name;
            }

            // Example: "Surname Given Patronymic", with a matching suffix, becomes "Surname Given"
            // and then "Given Surname".
            displayName = PutNameFirst(ExcludePatronymic(player.RttfUsername!));
        }

        return displayName;
    }

    private static string PutNameFirst(string rttfUsername)
    {
        var nameParts = rttfUsername.Split(' ');
        // Moves the last word to the front; a single word is returned unchanged.
        return nameParts.Length <= 1
            ? rttfUsername
            : nameParts.Last() + " " + string.Join(' ', nameParts.Take(nameParts.Length - 1));
    }

    private static string ExcludePatronymic(string rttfUsername)
    {
        if (string.IsNullOrWhiteSpace(rttfUsername))
        {
            return string.Empty;
        }

        var nameParts = rttfUsername.Split(' ');
        // Only names of three or more words whose last word ends in one of the two suffixes lose
        // that word; all others pass through.
        if (nameParts.Length >= 3)
        {
            if (nameParts.Last().EndsWith("вич") || nameParts.Last().EndsWith("вна"))
            {
                return string.Join(' ', nameParts.Take(nameParts.Length - 1));
            }
        }

        return rttfUsername;
    }

    public static string GetDisplayNameOrLogin(this HandModel hand, bool decorateHand = false)
    {
        var name = hand.Player.GetDisplayName();
        // A blank display name falls back to the @username form.
        name = string.IsNullOrWhiteSpace(name) ? "@" + hand.TelegramUsername : name;
        return !decorateHand ? name : DecorateHand(name, hand.HandType);
    }

    public static string FullName(this User user) => user.FirstName + (user.LastName != null ? " " + user.LastName : "");

    public static async Task<PlayerModel> GetOrCreatePlayerAsync(this User user, IDbService database, long? chatId,
        CancellationToken cancellationToken = default)
    {
        // Hands the Telegram id, username, full name and language code to the database's
        // get-or-create; the hand variant also passes the hand type.
        return await database.GetOrCreateUserByTelegramIdAsync(user.Id, user.Username, user.FullName(), chatId, user.LanguageCode,
            cancellationToken);
    }

    public static async Task<HandModel> GetOrCreatePlayerHandAsync(this User user, IDbService database, HandType handType, long chatId,
        CancellationToken cancellationToken = default)
    {
        return await database.GetOrCreatePlayerHandAsync(user.Id, user.Username, user.FullName(), chatId, user.LanguageCode, handType,
            cancellationToken);
    }

    private static string CreateUserLink(long? telegramUserId, string? telegramUsername, string name)
    {
        // With neither an id nor a username, the plain name is returned. An id takes precedence
        // and yields a Helper link showing the name. With only a username the result is @username,
        // and the name is not shown.
        if (!telegramUserId.HasValue && telegramUsername == null)
        {
            return name;
        }

        return telegramUserId != null ? Helper.CreateUserLink(telegramUserId.Value, name) : "@" + telegramUsername;
    }

    private static string DecorateHand(string link, HandType handType)
    {
        var translation = Helper.GetTranslation(CultureInfo.InvariantCulture);
        // Hand types listed in WeakHandExtensions.PossibleWeakHands get the weak-hand template;
        // all others keep the link as is.
        return WeakHandExtensions.PossibleWeakHands.Contains(handType)
            ? string.Format(translation.Decoration_Weak_Hand_link, link)
            : link;
    }

    public static Translation GetTranslation(this PlayerModel player)
    {
        // The returned Translation's culture comes from CultureInfoHelper for this player.
        return new Translation
        {
            Culture = CultureInfoHelper.GetCultureInfo(player)
        };
    }
}
