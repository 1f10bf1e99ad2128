/*
 * Checks the private /settings menu that a chat admin uses to change a linked chat. It covers
 * language, join messages, top interval and limit, location and the list of bot admins. Every
 * button press edits the one menu message whose id is taken after /settings. Outgoing messages are
 * filtered by sequence marks from the fake Telegram server, and the resulting chat state is read
 * back through `IChatService`.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Helpers;
using ALDENO.Tests.Database;
using ALDENO.Tests.Support;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 9: a chat admin's /settings lists the chat, and the buttons of its settings work for bot admins only.</summary>
[Collection("Database")]
public class ChatSettingsTests(BotFixture bot, DatabaseFixture db)
{
    /// <summary>
    /// The service is resolved on each access from the bot fixture's container.
    /// </summary>
    private IChatService Chats => bot.Services.GetRequiredService<IChatService>();

    [Fact]
    public async Task ChatAdminChangesTheSettingsFromTheChatList()
    {
        var ann = await bot.NewUserAsync("Ann");
        var group = await bot.NewGroupAsync("Ann club", ann);
        await bot.SendAsync(group, ann, "/addchat");
        var id = (await Chats.GetChatInfoAsync(group))!.Id;
        // /settings is sent in Ann's private chat, whose chat id equals her user id.
        await bot.SendAsync(ann, ann, "/settings");
        var menu = (int)(await bot.LastFromBotAsync(ann))["message_id"]!;
        var since = await bot.LastSeqAsync();

        // Each callback string carries the chat's database id, and some carry a value after a
        // second underscore. The last press returns to the chat's page so its text can be checked.
        foreach (var data in new[] { $"SelectChat_{id}", $"ShowChatLanguage_{id}", $"SelectChatLanguage_{id}_pl", $"SwitchJoinMessages_{id}",
                     $"ShowTopSettings_{id}", $"EditTopInterval_{id}_Weekly", $"EditTopLimit_{id}_50", $"SelectChat_{id}" })
            await bot.PressAsync(ann, ann, menu, data);

        var chat = (await Chats.GetChatInfoAsync(group))!;
        // All four settings are compared as one tuple, so any single mismatch fails the assertion.
        Assert.Equal(("pl", true, TopInterval.Weekly, 50), (chat.LanguageCode, chat.RemoveJoinMessages, chat.TopInterval, chat.TopLimit));
        // The menu, now showing the chat's page again, names the language and the top interval in
        // readable words.
        var shown = (string)(await bot.MessagesAsync(ann)).Single(m => (int)m["message_id"]! == menu)["text"]!;
        Assert.Contains("Polish", shown);
        Assert.Contains("Weekly", shown);
        Assert.DoesNotContain(await bot.SentAsync(since), s => (long)s["chat_id"]! == BotFixture.SuperAdmin); // no failure reported

        await bot.PressAsync(ann, ann, menu, $"ShowChatList_{id}");
        // From the chat list, Ann sees one button, for the only chat she administers.
        Assert.Equal([$"SelectChat_{id}"], BotFixture.Buttons(await bot.LastFromBotAsync(ann)));
    }

    [Fact]
    public async Task ChatLocationIsSetFromTheSettingsAndShownWithItsPlaceAndDistance()
    {
        var lena = await bot.NewUserAsync("Lena");
        var mike = await bot.NewUserAsync("Mike");
        var group = await bot.NewGroupAsync("Lena club", lena, mike);
        await bot.SendAsync(group, lena, "/addchat");
        var id = (await Chats.GetChatInfoAsync(group))!.Id;
        await bot.SendAsync(lena, lena, "/settings");
        var menu = (int)(await bot.LastFromBotAsync(lena))["message_id"]!;
        await bot.PressAsync(lena, lena, menu, $"SelectChat_{id}");
        // After `AskLocation`, the next location Lena sends in her private chat is taken as the
        // chat's location.
        await bot.PressAsync(lena, lena, menu, $"AskLocation_{id}");
        // The location comes from the prompt's request button: no reply to the prompt.
        await bot.PostUpdateAsync("message", new { chat_id = lena, from_id = lena, location = new { latitude = 55.75, longitude = 37.61 } });

        var location = (await Chats.GetChatInfoAsync(group))!.Location!;
        // The stored point keeps longitude in X and latitude in Y, the reverse of the update's
        // field order.
        Assert.Equal((37.61, 55.75), (location.X, location.Y));
        var settings = await bot.LastFromBotAsync(lena);
        Assert.Contains("Moscow", (string)settings["text"]!);             // the place name from the geocoding stand-in
        // Only Lena is a bot admin: she created the group and sent /addchat, while Mike is a plain
        // member.
        Assert.Contains("Bot admins: 1", (string)settings["text"]!);
        // The settings text carries a link whose deep-link start parameter opens the chat's
        // coordinates.
        Assert.Contains(settings["message"]!["entities"]!.AsArray(), e => ((string?)e!["url"])?.EndsWith($"start=ChatCoordinates_{id}") == true);

        var since = await bot.LastSeqAsync();
        await bot.SendAsync(lena, lena, "thanks");                          // the dialog is over: no new prompt
        Assert.Empty(await bot.SentAsync(since));
        // Mike uses that deep link. The mark from before "thanks" still applies, and the only
        // reply is a `sendLocation` call with the stored point.
        await bot.SendAsync(mike, mike, $"/start ChatCoordinates_{id}");
        var sentLocation = (await bot.SentAsync(since)).Single(s => (string?)s["method"] == "sendLocation")["location"]!;
        Assert.Equal((55.75, 37.61), ((double)sentLocation["latitude"]!, (double)sentLocation["longitude"]!));

        // With a game played there, the chat list of /location shows the chat with its distance.
        var hand1 = await db.Db.GetOrCreatePlayerHandAsync(lena, await bot.UsernameAsync(lena), "Lena", group, "en", HandType.Main);
        var hand2 = await db.Db.GetOrCreatePlayerHandAsync(mike, await bot.UsernameAsync(mike), "Mike", group, "en", HandType.Main);
        await db.PlayConfirmedGameAsync(group, hand1, hand2, 3, 1, 10);
        // /location asks for Mike's position. The list then places the chat at 0 km, because his
        // location equals the chat's.
        await bot.SendAsync(mike, mike, "/location");
        await bot.PostUpdateAsync("message", new { chat_id = mike, from_id = mike, location = new { latitude = 55.75, longitude = 37.61 } });
        var list = await bot.LastFromBotAsync(mike);
        Assert.Contains("Moscow", (string)list["text"]!);
        Assert.Contains(ButtonTexts(list), t => t.StartsWith("Lena club (0 km"));
    }

    [Fact]
    public async Task BotAdminsAreAddedAndRemovedByAChatAdminOnly()
    {
        var olga = await bot.NewUserAsync("Olga");
        var pete = await bot.NewUserAsync("Pete");
        var quinn = await bot.NewUserAsync("Quinn");
        var group = await bot.NewGroupAsync("Olga club", olga, pete, quinn);
        // Pete is made a Telegram administrator of the group, but that alone does not make him a
        // bot admin.
        await bot.PostAsync($"/control/chats/{group}/members", new { user_id = pete, status = "administrator" });
        await bot.SendAsync(group, olga, "/addchat");
        var id = (await Chats.GetChatInfoAsync(group))!.Id;
        await bot.SendAsync(pete, pete, "/settings");
        Assert.Empty(BotFixture.Buttons(await bot.LastFromBotAsync(pete)));              // a Telegram admin is no bot admin yet

        await bot.SendAsync(olga, olga, "/settings");
        var menu = (int)(await bot.LastFromBotAsync(olga))["message_id"]!;
        await bot.PressAsync(olga, olga, menu, $"SelectChat_{id}");
        await bot.PressAsync(olga, olga, menu, $"EditChatAdmins_{id}");
        var admins = await bot.MessageAsync(olga, menu);
        // The test expects exactly one add button on the admins page. Its third
        // underscore-separated part is Pete's player id, which is not his Telegram id.
        var add = BotFixture.Buttons(admins).Single(d => d.StartsWith($"AddChatAdmin_{id}_"));
        // The single remove button belongs to the only bot admin so far, the owner Olga.
        var removeOwner = BotFixture.Buttons(admins).Single(d => d.StartsWith($"RemoveChatAdmin_{id}_"));
        var peteId = int.Parse(add.Split('_')[2]);
        await bot.PressAsync(olga, olga, menu, add);
        Assert.True(await Chats.IsChatAdminAsync(peteId, group));
        await bot.SendAsync(pete, pete, "/settings");
        Assert.Equal([$"SelectChat_{id}"], BotFixture.Buttons(await bot.LastFromBotAsync(pete)));

        await bot.PressAsync(olga, olga, menu, $"RemoveChatAdmin_{id}_{peteId}");
        Assert.False(await Chats.IsChatAdminAsync(peteId, group));
        // Trying to remove the owner is refused with a callback answer, and the owner stays an
        // admin.
        var answer = await bot.PressAsync(olga, olga, menu, removeOwner);
        Assert.Equal(Helper.GetTranslation(CultureInfo.InvariantCulture).Settings_AnswerCallback_unable_remove_owner, (string?)answer["answer"]!["text"]);
        Assert.True(await Chats.IsChatAdminAsync(int.Parse(removeOwner.Split('_')[2]), group));

        // Quinn is refused even with forged buttons.
        var quinnId = (await db.Db.GetOrCreateUserByTelegramIdAsync(quinn, await bot.UsernameAsync(quinn), "Quinn", null, "en")).Id;
        await bot.SendAsync(quinn, quinn, "/settings");
        var quinnMenu = (int)(await bot.LastFromBotAsync(quinn))["message_id"]!;
        var since = await bot.LastSeqAsync();
        // With `force` set, the fake server delivers callbacks for buttons that are not on Quinn's
        // menu. Each of the three is answered with the not-allowed text.
        foreach (var data in new[] { $"SelectChat_{id}", $"AddChatAdmin_{id}_{quinnId}", $"SwitchJoinMessages_{id}" })
            await bot.PostUpdateAsync("callback", new { chat_id = quinn, from_id = quinn, message_id = quinnMenu, data, force = true });
        Assert.Equal(Enumerable.Repeat(Helper.GetTranslation(CultureInfo.InvariantCulture).Settings_not_allowed_for_chat, 3),
            (await bot.SentAsync(since)).Select(s => (string?)s["text"]));
        // None of the forged presses changed anything: Quinn is still no admin and join-message
        // removal is still off.
        Assert.False(await Chats.IsChatAdminAsync(quinnId, group));
        Assert.False((await Chats.GetChatInfoAsync(group))!.RemoveJoinMessages);
    }

    /// <summary>
    /// Flattens all rows of the inline keyboard into one sequence of buttons. It is empty when the
    /// message has no keyboard.
    /// </summary>
    private static IEnumerable<JsonNode> Keys(JsonNode message) =>
        message["reply_markup"]?["inline_keyboard"]?.AsArray().SelectMany(row => row!.AsArray()).Select(b => b!) ?? [];

    private static List<string> ButtonTexts(JsonNode message) => Keys(message).Select(b => (string)b["text"]!).ToList();
}
