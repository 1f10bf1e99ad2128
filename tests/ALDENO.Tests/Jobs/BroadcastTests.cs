/*
 * Drives the bot admin's /broadcast dialog through the fake Telegram server. Each test links two
 * fresh groups, one switched to Polish, and then asks for a broadcast. It then reads what the bot
 * sent to each group after the linking step. `TwoChatsAsync` must run before `TextsAsync`, because
 * it records the sequence mark that `TextsAsync` filters from.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Helpers;
using ALDENO.Tests.Support;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 13: /broadcast by the bot admin, the text dialog, the language choice, confirmation and discarding.</summary>
[Collection("Database")]
public class BroadcastTests(BotFixture bot)
{
    /// <summary>
    /// The bot's configured super admin, who is the only user allowed to broadcast here.
    /// </summary>
    private const long Admin = BotFixture.SuperAdmin;

    [Fact]
    public async Task BroadcastReachesTheChatsOfTheChosenLanguageOnly()
    {
        var (english, polish) = await TwoChatsAsync("Zoe");
        var prompt = await AskAsync("Polish news");

        // The language buttons and the confirm button all live on the same prompt message, so
        // every press targets its id.
        await bot.PressAsync(Admin, Admin, prompt, "ChangeLanguage_pl");
        await bot.PressAsync(Admin, Admin, prompt, "BroadcastConfirmed");

        Assert.Equal(["Polish news"], await TextsAsync(polish));
        Assert.Empty(await TextsAsync(english));
        // The last message in the admin's private chat is the completion notice, compared with the
        // invariant-culture translation.
        Assert.Equal(Helper.GetTranslation(CultureInfo.InvariantCulture).Broadcast_finished, (string?)(await bot.MessagesAsync(Admin))[^1]["text"]);
    }

    [Fact]
    public async Task AllIsSelectableBeforeAndAfterALanguage()
    {
        var (english, polish) = await TwoChatsAsync("Abe");
        var prompt = await AskAsync("News for all");

        // The sequence All, Polish, All checks that All can be picked again after a language has
        // been chosen.
        foreach (var data in new[] { "ChangeLanguage_", "ChangeLanguage_pl", "ChangeLanguage_" })
            await bot.PressAsync(Admin, Admin, prompt, data);
        // Finds the prompt message in the admin's chat and takes the first row of its inline
        // keyboard, where the All button sits.
        var keyboard = (await bot.MessagesAsync(Admin)).Single(m => (int)m["message_id"]! == prompt)["reply_markup"]!["inline_keyboard"]![0]!;
        Assert.StartsWith(Helper.GetTranslation(CultureInfo.InvariantCulture).IconSelected, (string)keyboard[0]!["text"]!);
        await bot.PressAsync(Admin, Admin, prompt, "BroadcastConfirmed");

        Assert.Equal(["News for all"], await TextsAsync(polish));
        Assert.Equal(["News for all"], await TextsAsync(english));
    }

    [Fact]
    public async Task BroadcastIsRefusedToOthersAndADiscardedOneSendsNothingAndEndsTheDialog()
    {
        var (english, polish) = await TwoChatsAsync("Cleo");
        // Reads the fake chat's member list to find who holds the creator status, which is the
        // owner passed to `NewGroupAsync`.
        var cleo = (long)(await bot.GetAsync($"/control/chats/{english}"))["members"]!.AsArray().First(m => (string?)m!["status"] == "creator")!["user"]!["id"]!;
        await bot.SendAsync(cleo, cleo, "/broadcast");
        // A non-admin user gets the not-allowed reply in their own private chat.
        Assert.Equal(Helper.GetTranslation(CultureInfo.InvariantCulture).Not_allowed_user, (string?)(await bot.MessagesAsync(cleo))[^1]["text"]);

        var prompt = await AskAsync("Never sent");
        await bot.PressAsync(Admin, Admin, prompt, "BroadcastDiscarded");
        // The mark is taken after the discard, so only what the bot sends in answer to the later
        // message is checked.
        var since = await bot.LastSeqAsync();
        await bot.SendAsync(Admin, Admin, "a later message");

        Assert.Empty(await TextsAsync(english));
        Assert.Empty(await TextsAsync(polish));
        // The discarded prompt is edited in place to the reject text rather than deleted.
        Assert.Equal(Helper.GetTranslation(CultureInfo.InvariantCulture).Broadcast_reject, (string?)(await bot.MessagesAsync(Admin)).Single(m => (int)m["message_id"]! == prompt)["text"]);
        Assert.Empty(await bot.SentAsync(since));                          // no new broadcast prompt
    }

    /// <summary>Two linked groups, the second set to Polish.</summary>
    private async Task<(long english, long polish)> TwoChatsAsync(string owner)
    {
        var user = await bot.NewUserAsync(owner);
        var english = await bot.NewGroupAsync(owner + " en", user);
        var polish = await bot.NewGroupAsync(owner + " pl", user);
        await bot.SendAsync(english, user, "/addchat");
        await bot.SendAsync(polish, user, "/addchat");
        // The language is changed straight through the service, so no bot dialog is needed to make
        // the second chat Polish.
        await bot.Services.GetRequiredService<IChatService>().UpdateChatSettingsAsync(polish, languageCode: "pl");
        // Messages sent before this point, such as the replies to /addchat, are excluded from
        // `TextsAsync`.
        _linked = await bot.LastSeqAsync();
        return (english, polish);
    }

    /// <summary>/broadcast and its text from the bot admin; returns the confirmation prompt.</summary>
    private async Task<int> AskAsync(string text)
    {
        await bot.SendAsync(Admin, Admin, "/broadcast");
        await bot.SendAsync(Admin, Admin, text);
        // The last message in the admin's private chat is the confirmation prompt with the
        // language and confirm buttons.
        return (int)(await bot.MessagesAsync(Admin))[^1]["message_id"]!;
    }

    /// <summary>
    /// The sequence mark set by `TwoChatsAsync`. xUnit builds a new class instance for each test,
    /// so the mark is per test.
    /// </summary>
    private long _linked;

    /// <summary>What the bot sent to a group after linking it.</summary>
    private async Task<List<string>> TextsAsync(long chat) =>
        (await bot.SentAsync(_linked)).Where(s => (long)s["chat_id"]! == chat).Select(s => (string)s["text"]!).ToList();
}
