/*
 * Checks that /settings sent in a linked group is deleted from the group and answered only in the
 * sender's private chat. The first reply is the profile, with the no-RTTF text and a LinkRTTF_
 * button; the second lists the group as a button.
 */
using System.Globalization;
using ALDENO.Helpers;
using ALDENO.Tests.Support;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 8, its part without RTTF: /settings shows the personal settings in the private chat.</summary>
[Collection("Database")]
public class SettingsTests(BotFixture bot)
{
    [Fact]
    public async Task SettingsInAGroupIsRemovedThereAndAnsweredPrivatelyWithTheProfile()
    {
        var eve = await bot.NewUserAsync("Eve");
        var group = await bot.NewGroupAsync("Eve club", eve);
        await bot.SendAsync(group, eve, "/addchat");
        // The mark is taken after /addchat, so only what /settings causes is inspected.
        var since = await bot.LastSeqAsync();

        var command = await bot.SendAsync(group, eve, "/settings");

        var sent = await bot.SentAsync(since);
        Assert.Contains(sent, s => (string?)s["method"] == "deleteMessage" && (long)s["chat_id"]! == group && (int)s["message_id"]! == (int)command["message_id"]!);
        var replies = sent.Where(s => (string?)s["method"] == "sendMessage").ToList();
        // Every sendMessage must target the user's private chat; none may go to the group.
        Assert.All(replies, s => Assert.Equal(eve, (long)s["chat_id"]!));
        Assert.Contains("Eve", (string?)replies[0]["text"]);
        Assert.Contains(Helper.GetTranslation(CultureInfo.InvariantCulture).Settings_profile_No_RTTF, (string?)replies[0]["text"]);
        Assert.StartsWith("LinkRTTF_", (string?)replies[0]["reply_markup"]!["inline_keyboard"]![0]![0]!["callback_data"]);
        // The second reply's first button carries the linked group's title.
        Assert.Equal("Eve club", (string?)replies[1]["reply_markup"]!["inline_keyboard"]![0]![0]!["text"]);
    }
}
