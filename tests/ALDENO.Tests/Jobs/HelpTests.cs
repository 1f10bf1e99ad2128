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
        var since = await bot.LastSeqAsync();

        foreach (var command in new[] { "/start", "/help", "/commands", "/faq", "/h_permissions_screen" })
            await bot.SendAsync(user, user, command);

        var sent = await bot.SentAsync(since);
        Assert.All(sent, s => Assert.Equal(user, (long)s["chat_id"]!));
        Assert.Contains(sent, s => (string?)s["method"] == "sendPhoto");
        Assert.True(sent.Count(s => !string.IsNullOrWhiteSpace((string?)s["text"])) >= 4);
    }
}
