/*
 * Each test sends commands as a user through the bot fixture. It then reads back what the bot sent
 * after a recorded sequence point and checks the API method, the target chat and the text or
 * caption.
 */
using ALDENO.Tests.Support;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 7: the help commands answer with their texts; two send a picture.</summary>
[Collection("Database")]
public class HelpTests(BotFixture bot)
{
    [Fact]
    public async Task HelpCommandsAnswer()
    {
        var user = await bot.NewUserAsync("Helen");
        var texts = new List<string>();

        // Nineteen commands, each expected to produce exactly one sendMessage in the user's
        // private chat with non-blank text. The last three reach their topic through /start with a
        // parameter.
        foreach (var command in new[] { "/start", "/help", "/commands", "/faq", "/h_new", "/h_whois", "/h_top", "/h_revert", "/h_pm", "/h_permissions",
                     "/h_bug1", "/h_win", "/h_about", "/h_import", "/h_skills", "/h_qualification",
                     "/start AboutQualifying", "/start AboutIdealGame", "/start AboutRanking" })
        {
            // Taking the sequence before each send limits SentAsync to this command's output, so
            // Assert.Single fails if the bot sends nothing or more than one message.
            var since = await bot.LastSeqAsync();
            await bot.SendAsync(user, user, command);
            var sent = Assert.Single(await bot.SentAsync(since));
            Assert.Equal(("sendMessage", user), ((string)sent["method"]!, (long)sent["chat_id"]!));
            Assert.False(string.IsNullOrWhiteSpace((string?)sent["text"]), command);
            texts.Add((string)sent["text"]!);
        }

        // each topic its own text; /h_qualification and "/start AboutQualifying" are the same topic
        Assert.Equal(texts.Count - 1, texts.Distinct().Count());
    }

    [Fact]
    public async Task TwoHelpScreensArePictures()
    {
        var user = await bot.NewUserAsync("Hugo");
        var group = await bot.NewGroupAsync("Hugo club", user);
        var since = await bot.LastSeqAsync();

        await bot.SendAsync(group, user, "/h_permissions_screen");
        // The id of the /h_titles command is kept so the last assertion can check that the bot
        // deleted it from the group, while its picture goes to the user's private chat.
        var titles = (int)(await bot.SendAsync(group, user, "/h_titles"))["message_id"]!;

        var sent = await bot.SentAsync(since);
        Assert.Contains(sent, s => (string)s["method"]! == "sendPhoto" && (long)s["chat_id"]! == group && ((string)s["caption"]!).Contains("admin rights"));
        Assert.Contains(sent, s => (string)s["method"]! == "sendPhoto" && (long)s["chat_id"]! == user && ((string)s["caption"]!).Contains("title"));
        Assert.Contains(sent, s => (string)s["method"]! == "deleteMessage" && (long)s["chat_id"]! == group && (int)s["message_id"]! == titles);
    }
}
