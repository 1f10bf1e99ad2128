/*
 * Tests sign-in through the "/start UserToken_" deep link: the bot answers with a confirm button
 * and a cancel button. Confirming links the token to the player, so the player repository can find
 * that player by it. PromptAsync sends the link and checks the buttons; the tests then press one
 * and query the repository, the stored message log or the token table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Tests.Support;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 16: "/start UserToken_..." asks to sign in to the app; confirming stores the Telegram token.</summary>
[Collection("Database")]
public class LoginTests(BotFixture bot)
{
    /// <summary>
    /// Resolved from the fixture's services on each use.
    /// </summary>
    private IPlayerRepository Players => bot.Services.GetRequiredService<IPlayerRepository>();

    [Fact]
    public async Task ConfirmStoresTheTelegramToken_CancelDoesNot()
    {
        var lily = await bot.NewUserAsync("Lily");
        Guid confirmed = Guid.NewGuid(), cancelled = Guid.NewGuid();

        var prompt = await PromptAsync(lily, confirmed);
        Assert.Equal("Lily, do you want to sign in to the app with this Telegram account?", (string)prompt["text"]!);
        await bot.PressAsync(lily, lily, (int)prompt["message_id"]!, $"ConfirmAuthentication_{confirmed}");
        var cancelPrompt = await PromptAsync(lily, cancelled);
        await bot.PressAsync(lily, lily, (int)cancelPrompt["message_id"]!, "CancelAuthentication");

        // Only the confirmed token resolves to Lily's Telegram id; the cancelled one finds no
        // player.
        Assert.Equal(lily, (await Players.GetPlayerByTelegramTokenAsync(confirmed))?.TelegramUserId);
        Assert.Null(await Players.GetPlayerByTelegramTokenAsync(cancelled));
        var messages = await bot.MessagesAsync(lily);
        // Both prompts are marked deleted after their press, and the signed-in notice appears
        // exactly once, from the confirmation alone.
        Assert.All(new[] { prompt, cancelPrompt }, p => Assert.True((bool)messages.Single(m => (int)m["message_id"]! == (int)p["message_id"]!)["deleted"]!));
        Assert.Equal(1, messages.Count(m => (bool)m["by_bot"]! && (string?)m["text"] == "You have signed in."));
    }

    [Fact]
    public async Task TheTokenSignsInForFiveMinutes()
    {
        var leo = await bot.NewUserAsync("Leo");
        var token = Guid.NewGuid();
        var prompt = await PromptAsync(leo, token);
        await bot.PressAsync(leo, leo, (int)prompt["message_id"]!, $"ConfirmAuthentication_{token}");

        // Backdating the token's Created column in the database brackets the expiry: a token four
        // minutes old still resolves, one six minutes old no longer does.
        await using var context = League.Context(bot);
        var created = DateTime.UtcNow.AddMinutes(-4);
        await context.TelegramTokens.Where(t => t.Token == token).ExecuteUpdateAsync(s => s.SetProperty(t => t.Created, created));
        Assert.NotNull(await Players.GetPlayerByTelegramTokenAsync(token));
        created = DateTime.UtcNow.AddMinutes(-6);
        await context.TelegramTokens.Where(t => t.Token == token).ExecuteUpdateAsync(s => s.SetProperty(t => t.Created, created));
        Assert.Null(await Players.GetPlayerByTelegramTokenAsync(token));
    }

    private async Task<System.Text.Json.Nodes.JsonNode> PromptAsync(long user, Guid token)
    {
        await bot.SendAsync(user, user, $"/start UserToken_{token}");
        var prompt = await bot.LastFromBotAsync(user);
        // Each button sits first in its own keyboard row, confirm before cancel, and the confirm
        // data carries the same token.
        Assert.Equal([$"ConfirmAuthentication_{token}", "CancelAuthentication"],
            prompt["reply_markup"]!["inline_keyboard"]!.AsArray().Select(row => (string)row![0]!["callback_data"]!));
        return prompt;
    }
}
