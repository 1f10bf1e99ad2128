/*
 * Checks the program's service registrations and how dialogs are kept. The first test finds every
 * concrete command type by reflection, resolves each one, and counts the timers and hosted
 * services. The second saves one model of each command kind through Dialog and loads it back by a
 * later message in the same chat. It compares both as JSON with Dialog's own serializer options,
 * then completes that dialog before moving to the next model.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telegram.Bot.Types;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Dialogs;
using ALDENO.Timers.Abstractions;
using ALDENO.Tests.Database;
using ALDENO.Tests.Support;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>The start: the program's registrations, and the dialogs that carry a command between messages.</summary>
[Collection("Database")]
public class StartTests(BotFixture bot)
{
    [Fact]
    public async Task RegistrationsResolveEveryCommandTimerAndHostedService()
    {
        // Commands are resolved from a scope, since some may be registered as scoped.
        await using var scope = bot.Services.CreateAsyncScope();
        var commands = typeof(AbstractCommand).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(AbstractCommand)));

        // GetRequiredService throws for an unregistered type, so the test fails on the first
        // command without a registration.
        Assert.All(commands, t => Assert.NotNull(scope.ServiceProvider.GetRequiredService(t)));
        Assert.Equal(6, bot.Services.GetServices<ITimers>().Count());
        // Order sorts the names, so the check does not depend on registration order.
        Assert.Equal(["PollingService", "TimersDispatcher"], bot.Services.GetServices<IHostedService>().Select(s => s.GetType().Name).Order());
    }

    [Fact]
    public async Task EveryDialogModelRoundTripsWithItsType()
    {
        await using var scope = bot.Services.CreateAsyncScope();
        var dialog = scope.ServiceProvider.GetRequiredService<Dialog>();
        var userId = DatabaseFixture.NewId();
        var player = await scope.ServiceProvider.GetRequiredService<IDbService>().GetOrCreateUserByTelegramIdAsync(userId, "dana", "Dana", null, "en");
        var hand = new PlayerHand { PlayerId = player.Id, HandId = 7, Name = "Dana", TelegramUsername = "dana", HandType = HandType.Weak };
        // One model per kind, with nested members filled in: a Message, TelegramIds with a third
        // value, and a dictionary of tuples. The round trip therefore covers more than plain
        // fields.
        AbstractCommandModel[] models =
        [
            new NewCommandData { Command = "/new", Hand1 = hand, Score1 = 3, Score2 = 1, ChatId = -5 },
            new BroadcastCommandData { Command = "/broadcast", Message = new Message { Id = 4, Text = "news", Chat = new Chat { Id = userId, Type = Telegram.Bot.Types.Enums.ChatType.Private } }, LanguageCode = Translations.LanguageCode.ru },
            new RttfLinkCommandData { Command = "LinkRTTF", RttfLink = "https://rttf.ru/players/1" },
            new ImportCommandData { Command = "/import", Uri = new Uri("https://rttf.ru/tournaments/2") },
            new LocationCommandData { Command = "/location", ChatId = 3, PlayerId = player.Id },
            new DiscardCommandData { Command = "MatchDiscarded", OriginalIds = new TelegramIds(-5, 9), Games = { [11] = ("3:1", true), [12] = ("0:3", false) } },
            new ForceConfirmCommandData { Command = "/forceconfirm", OriginalIds = new TelegramIds(-5, 9, 2) },
        ];

        for (var i = 0; i < models.Length; i++)
        {
            // Message ids 100, 200, up to 700 keep each model's dialog apart from the others.
            var ids = new TelegramIds(userId, 100 * (i + 1));
            await dialog.UpdateAsync(ids, ids.MessageId!.Value, models[i], player.Id);
            // Loaded by the following message id (101 for the first model) in the same chat, as a
            // later message would find it.
            var loaded = await dialog.LoadCommandAsync(new TelegramIds(userId, ids.MessageId + 1), player.Id);

            Assert.IsType(models[i].GetType(), loaded);
            // Serializing both sides with the same options compares every serialized member,
            // nested ones included.
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(models[i], models[i].GetType(), Dialog.SerializerOptions),
                System.Text.Json.JsonSerializer.Serialize(loaded, models[i].GetType(), Dialog.SerializerOptions));
            // Each dialog is completed before the next model is saved.
            await dialog.CompleteAsync(ids, ids.MessageId.Value, models[i], player.Id);
        }
        // With every dialog completed, a load in that chat must find no command.
        Assert.Null(await dialog.LoadCommandAsync(new TelegramIds(userId, 1000), player.Id));
    }
}
