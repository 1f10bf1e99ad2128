/*
 * Exercises game registration and its follow-ups end to end through the fake Telegram server. It
 * covers /new in one line, as a batch, or as a dialog, and confirming or discarding, singly or for
 * all. It also covers /revert, /forceconfirm, and the limits and bonuses applied on confirmation.
 * Each test links a fresh group, drives the bot with messages and button presses, then reads the
 * games of the bot's message and the hands' ratings from the database. Some tests change rows or
 * configuration directly to reach expired, pre-confirmed, qualified or timed-out states.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using ALDENO.Core;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Tests.Support;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>
/// Jobs 1, 2, 3, 11 and 12: register, confirm and discard games (one or several in a message), the
/// /new dialog and /cancel, /revert and /forceconfirm; then the rules they rest on.
/// </summary>
[Collection("Database")]
public class GamesTests(BotFixture bot)
{
    /// <summary>
    /// Services are resolved from the bot fixture's container on each access.
    /// </summary>
    private IGameRepository Games => bot.Services.GetRequiredService<IGameRepository>();
    private IDbService Db => bot.Services.GetRequiredService<IDbService>();

    /// <summary>
    /// The first user is the group's creator and sends /addchat, so that user becomes a bot admin
    /// of the chat.
    /// </summary>
    private async Task<long> LinkedGroupAsync(params long[] users)
    {
        var chat = await bot.NewGroupAsync("Club", users);
        await bot.SendAsync(chat, users[0], "/addchat");
        return chat;
    }

    private async Task<string> MentionAsync(long user) => "@" + await bot.UsernameAsync(user);

    private static int Id(JsonNode message) => (int)message["message_id"]!;

    private async Task<int> RatingAsync(int handId) => (await Db.GetHandAsync(handId)).Rating;

    /// <summary>The games of a game message, as they stand now.</summary>
    private Task<List<GameModel>> GamesOfAsync(long chat, int messageId) => Games.GetAllGamesAsync(new TelegramIds(chat, messageId));

    /// <summary>
    /// Collects only what the bot sent to the user's private chat after /myinfo, joined into one
    /// string for containment checks.
    /// </summary>
    private async Task<string> MyInfoAsync(long chat, long user)
    {
        var since = await bot.LastSeqAsync();
        await bot.SendAsync(chat, user, "/myinfo");
        return string.Join("\n", (await bot.SentAsync(since)).Where(s => (long)s["chat_id"]! == user).Select(s => (string?)s["text"]));
    }

    // ---- the jobs, through UpdateHandler

    [Fact]
    public async Task NewGame_OpponentConfirms_BothRatingsMove()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);

        // Bob never wrote in the group: he is known by his @username only.
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1");
        var confirmation = await bot.LastFromBotAsync(chat);
        Assert.Contains("MatchConfirmed", BotFixture.Buttons(confirmation));

        // Bob, the named opponent, confirms on the group message itself.
        await bot.PressAsync(chat, bob, Id(confirmation), "MatchConfirmed");

        var game = Assert.Single(await GamesOfAsync(chat, Id(confirmation)));
        Assert.True(game.IsConfirmed1 && game.IsConfirmed2);
        // The winner gains and the loser loses the same amount, so the deltas sum to zero.
        Assert.True(game.RatingDelta1 > 0);
        Assert.Equal(-game.RatingDelta1, game.RatingDelta2);
        int annRating = await RatingAsync(game.PlayerHand1Id), bobRating = await RatingAsync(game.PlayerHand2Id);
        // Both players start at 1000. For example, a delta of 12 would give Ann 1012 and Bob 988.
        Assert.Equal((1000 + game.RatingDelta1, 1000 + game.RatingDelta2), (annRating, bobRating));
        Assert.Contains(annRating.ToString(), await MyInfoAsync(chat, ann));
        Assert.Contains(bobRating.ToString(), await MyInfoAsync(chat, bob));

        // The group message shows the result as HTML (no raw tags) and has no buttons left; the
        // opponent got a title with his rating.
        var result = await bot.MessageAsync(chat, Id(confirmation));
        Assert.StartsWith(TranslationBase.New_confirmed_game_Header.Trim(), (string)result["text"]!);
        // The text is read as rendered, so any raw `<a` means markup was sent unparsed.
        Assert.DoesNotContain("<a", (string)result["text"]!);
        Assert.Empty(BotFixture.Buttons(result));
        var members = (await bot.GetAsync($"/control/chats/{chat}"))["members"]!.AsArray();
        // The fake server records the member's custom title, which the bot sets to begin with his
        // new rating.
        Assert.StartsWith(bobRating.ToString(), (string?)members.Single(m => (long)m!["user"]!["id"]! == bob)!["custom_title"]);
    }

    [Fact]
    public async Task PendingGame_ThirdUserCannotConfirm_OpponentDiscards()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(ann, bob, cid);
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1");
        var confirmation = Id(await bot.LastFromBotAsync(chat));

        // A third user's press is refused with a callback answer, and the game stays unconfirmed.
        var refused = await bot.PressAsync(chat, cid, confirmation, "MatchConfirmed");
        Assert.Equal(TranslationBase.Confirmation_Wrong_user_to_confirm, (string?)refused["answer"]!["text"]);
        Assert.False(Assert.Single(await GamesOfAsync(chat, confirmation)).IsConfirmed2);

        await bot.PressAsync(chat, bob, confirmation, "MatchDiscarded");

        var game = Assert.Single(await GamesOfAsync(chat, confirmation));
        Assert.NotNull(game.DiscardedById);
        Assert.False(game.IsConfirmed2);
        // A discarded game leaves both ratings at the starting 1000.
        Assert.Equal((1000, 1000), (await RatingAsync(game.PlayerHand1Id), await RatingAsync(game.PlayerHand2Id)));
        Assert.StartsWith(TranslationBase.New_discarded_match.Trim(), (string)(await bot.MessageAsync(chat, confirmation))["text"]!);
    }

    [Fact]
    public async Task NewGameOfTwoOthers_ResolvesBothPlayers_FirstConfirmationLeavesTheOtherPending()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(cid, ann, bob);

        // Cid registers a game between two other players, both named by @username.
        await bot.SendAsync(chat, cid, $"/new {await MentionAsync(ann)} {await MentionAsync(bob)} 3:1");
        var confirmation = Id(await bot.LastFromBotAsync(chat));
        var game = Assert.Single(await GamesOfAsync(chat, confirmation));
        // Hand 1 is the first mentioned player and hand 2 the second.
        Assert.Equal((await bot.UsernameAsync(ann), await bot.UsernameAsync(bob)), (game.PlayerHand1.TelegramUsername, game.PlayerHand2.TelegramUsername));

        await bot.PressAsync(chat, ann, confirmation, "MatchConfirmed");

        // Ann has confirmed: the message waits for Bob only and keeps its buttons for him.
        var message = await bot.MessageAsync(chat, confirmation);
        // The last paragraph of the message lists who is still awaited. After Ann's confirmation,
        // only Bob is named there.
        var waitingFor = ((string)message["text"]!).Split("\n\n").Last();
        Assert.Contains(await bot.UsernameAsync(bob), waitingFor);
        Assert.DoesNotContain("Ann", waitingFor);
        Assert.DoesNotContain("<a", (string)message["text"]!);
        Assert.Contains("MatchConfirmed", BotFixture.Buttons(message));
    }

    [Fact]
    public async Task SeveralGames_ConfirmedWithConfirmAll_OneDiscardedThroughThePicker()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(ann, bob, cid);
        string atBob = await MentionAsync(bob), atCid = await MentionAsync(cid);

        // One message holds three games, each starting with /new. All are stored under the same
        // bot message.
        await bot.SendAsync(chat, ann, $"/new {atBob} 3:0 /new {atCid} 1:3 /new {atCid} 3:2");
        var batch = Id(await bot.LastFromBotAsync(chat));
        var games = await GamesOfAsync(chat, batch);
        // Scores are decimals, kept in the order written.
        Assert.Equal([(3m, 0m), (1m, 3m), (3m, 2m)], games.Select(g => (g.Score1, g.Score2)));

        // Bob's confirm-all touches only the first game, the one he plays in.
        await bot.PressAsync(chat, bob, batch, "MatchConfirmedAll");
        Assert.DoesNotContain("<a", (string)(await bot.MessageAsync(chat, batch))["text"]!);

        // Cid withdraws his 3:2 through the picker, then confirms what is left to him.
        await bot.PressAsync(chat, cid, batch, "MatchDiscardedAll");
        // The picker may be sent to Cid privately or in the group, so both chats are searched for
        // the newest bot message with a `ConfirmDiscard` button.
        var picker = (await bot.MessagesAsync(cid)).Concat(await bot.MessagesAsync(chat))
            .Last(m => (bool)m["by_bot"]! && BotFixture.Buttons(m).Contains("ConfirmDiscard"));
        var pickerChat = (long)picker["message"]!["chat"]!["id"]!;
        // The third game is Cid's 3:2 loss, which he withdraws.
        await bot.PressAsync(pickerChat, cid, Id(picker), $"SelectGameDiscard_{games[2].Id}");
        await bot.PressAsync(pickerChat, cid, Id(picker), "ConfirmDiscard");
        Assert.True((bool)(await bot.MessageAsync(pickerChat, Id(picker)))["deleted"]!);
        await bot.PressAsync(chat, cid, batch, "MatchConfirmedAll");

        games = await GamesOfAsync(chat, batch);
        // The range `..2` covers the first two games: both confirmed, rated and not discarded.
        Assert.All(games[..2], g => Assert.True(g.IsConfirmed1 && g.IsConfirmed2 && g.RatingDelta1 != 0 && g.DiscardedById == null));
        Assert.True(games[2].DiscardedById != null && !games[2].IsConfirmed2);
        Assert.Empty(BotFixture.Buttons(await bot.MessageAsync(chat, batch)));
    }

    [Fact]
    public async Task ConfirmAll_PassesOverTheGameTheUserHasConfirmedAlready()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(cid, ann, bob);
        // Ann and Bob write once so the bot knows them by Telegram id.
        foreach (var user in new[] { ann, bob })
            await bot.SendAsync(chat, user, "hello");
        string atAnn = await MentionAsync(ann), atBob = await MentionAsync(bob);
        await bot.SendAsync(chat, cid, $"/new {atAnn} {atBob} 3:1 /new {atAnn} {atBob} 3:2");
        var batch = Id(await bot.LastFromBotAsync(chat));
        // The first game is marked as confirmed by Bob directly in the database, outside the bot.
        using (var context = Context())
        {
            // Bob has confirmed the first game already; the second still waits for him.
            var first = await context.Games.Where(g => g.TelegramMessageId == batch && g.Chat!.TelegramChatId == chat).OrderBy(g => g.Id).FirstAsync();
            first.IsConfirmed2 = true;
            await context.SaveChangesAsync();
        }

        var since = await bot.LastSeqAsync();
        await bot.PressAsync(chat, bob, batch, "MatchConfirmedAll");

        // After Bob's confirm-all, every game has his confirmation, while Ann has confirmed none.
        Assert.All(await GamesOfAsync(chat, batch), g => Assert.True(g.IsConfirmed2 && !g.IsConfirmed1));
        var notice = TranslationBase.Player_confirmed_match.Split("{0}")[1].Trim();
        // Exactly one notice reaches Ann, for the second game. The first, already confirmed, is
        // passed over and sends nothing.
        Assert.Single(await bot.SentAsync(since), s => (long)s["chat_id"]! == ann && ((string?)s["text"])!.Contains(notice));
    }

    [Fact]
    public async Task NewAlone_StartsADialog_ThatCancelEnds()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);

        await bot.SendAsync(chat, ann, "/new");
        var prompt = await bot.LastFromBotAsync(chat);
        // /new with no arguments opens a dialog whose prompt asks for a forced reply.
        Assert.True((bool)prompt["reply_markup"]!["force_reply"]!);

        // /cancel is sent as a reply to the prompt, and both the prompt and the /cancel message
        // are deleted.
        var cancel = await bot.SendAsync(chat, ann, "/cancel", Id(prompt));
        Assert.True((bool)(await bot.MessageAsync(chat, Id(prompt)))["deleted"]!);
        Assert.True((bool)(await bot.MessageAsync(chat, Id(cancel)))["deleted"]!);

        // The dialog is over: Ann's next words are no longer taken up.
        var since = await bot.LastSeqAsync();
        await bot.SendAsync(chat, ann, await MentionAsync(bob));
        Assert.Empty(await bot.SentAsync(since));
    }

    [Fact]
    public async Task Revert_ByChatAdminReplyingToTheGame_RestoresTheRatings()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1");
        var gameMessage = Id(await bot.LastFromBotAsync(chat));
        await bot.PressAsync(chat, bob, gameMessage, "MatchConfirmed");
        var game = Assert.Single(await GamesOfAsync(chat, gameMessage));
        Assert.NotEqual(1000, await RatingAsync(game.PlayerHand1Id));

        // Ann, the chat's creator, linked it and is its admin.
        await bot.SendAsync(chat, ann, "/revert", gameMessage);
        var picker = await bot.LastFromBotAsync(chat);
        await bot.PressAsync(chat, ann, Id(picker), $"SelectGameRevert_{game.Id}");
        await bot.PressAsync(chat, ann, Id(picker), "RevertConfirmed");

        game = Assert.Single(await GamesOfAsync(chat, gameMessage));
        // A reverted game counts as discarded and unconfirmed on both sides.
        Assert.NotNull(game.DiscardedById);
        Assert.False(game.IsConfirmed1 || game.IsConfirmed2);
        Assert.Equal((1000, 1000), (await RatingAsync(game.PlayerHand1Id), await RatingAsync(game.PlayerHand2Id)));
        // The reverted game no longer counts in the hand's game total.
        Assert.Equal(0, (await Db.GetHandAsync(game.PlayerHand2Id)).Games);
        Assert.StartsWith(TranslationBase.Revert_OK_Header.Trim(), (string)(await bot.LastFromBotAsync(chat))["text"]!);
    }

    [Fact]
    public async Task RevertAll_OfSeveralGames_SummaryShowsTheRatingsAfterAllReverts()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(ann, bob, cid);
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1 /new {await MentionAsync(cid)} 3:0");
        var batch = Id(await bot.LastFromBotAsync(chat));
        // Each opponent confirms the game that involves them.
        await bot.PressAsync(chat, bob, batch, "MatchConfirmedAll");
        await bot.PressAsync(chat, cid, batch, "MatchConfirmedAll");

        await bot.SendAsync(chat, ann, "/revert", batch);
        await bot.PressAsync(chat, ann, Id(await bot.LastFromBotAsync(chat)), "RevertAll");

        // Left-to-right marks are stripped so the name and rating text can be matched plainly.
        var summary = ((string)(await bot.LastFromBotAsync(chat))["text"]!).Replace("\u200e", "");
        var games = await GamesOfAsync(chat, batch);
        Assert.All(games, g => Assert.NotNull(g.DiscardedById));
        // For each player, the summary must show the rating as it stands after both reverts,
        // followed by a bracket.
        foreach (var (name, hand) in new[] { ("Ann", games[0].PlayerHand1Id), ("Bob", games[0].PlayerHand2Id), ("Cid", games[1].PlayerHand2Id) })
            Assert.Contains($"{name}: {await RatingAsync(hand)} [", summary);
        // Ann played both games, and once both are reverted she is back at exactly 1000.
        Assert.Equal(1000, await RatingAsync(games[0].PlayerHand1Id));
    }

    [Fact]
    public async Task ForceConfirm_ByBotAdmin_ConfirmsThePendingBatch()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(ann, bob, cid);
        // Games are confirmed on behalf of players the bot knows by their Telegram ids.
        await bot.SendAsync(chat, bob, "hello");
        await bot.SendAsync(chat, cid, "hello");
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:0 /new {await MentionAsync(cid)} 1:3");
        var batch = Id(await bot.LastFromBotAsync(chat));

        // Anyone else is refused; "No" leaves the games pending.
        await bot.SendAsync(chat, ann, "/forceconfirm", batch);
        Assert.Equal(TranslationBase.Not_allowed_user, (string)(await bot.LastFromBotAsync(chat))["text"]!);
        await bot.SendAsync(chat, BotFixture.SuperAdmin, "/forceconfirm", batch);
        // Pressing the discard button of the force-confirm prompt leaves every game unconfirmed by
        // its opponent.
        await bot.PressAsync(chat, BotFixture.SuperAdmin, Id(await bot.LastFromBotAsync(chat)), "ForceDiscarded");
        Assert.All(await GamesOfAsync(chat, batch), g => Assert.False(g.IsConfirmed2));

        await bot.SendAsync(chat, BotFixture.SuperAdmin, "/forceconfirm", batch);
        await bot.PressAsync(chat, BotFixture.SuperAdmin, Id(await bot.LastFromBotAsync(chat)), "ForceConfirmed");

        var games = await GamesOfAsync(chat, batch);
        Assert.All(games, g => Assert.True(g.IsConfirmed1 && g.IsConfirmed2 && g.RatingDelta1 != 0));
        Assert.Empty(BotFixture.Buttons(await bot.MessageAsync(chat, batch)));
    }

    // ---- the rules the jobs rest on

    [Fact]
    public async Task NewDialog_RegistersTheGame_ThenEnds()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);

        // The log collector is shared by the fixture's services. Clearing it keeps only records
        // written from here on.
        var errors = bot.Services.GetFakeLogCollector();
        errors.Clear();
        var start = await bot.SendAsync(chat, ann, "/new");
        // The opponent is given as a reply to the dialog's prompt, the last bot message in the
        // chat.
        await bot.SendAsync(chat, ann, await MentionAsync(bob), Id(await bot.LastFromBotAsync(chat)));
        var scorePrompt = await bot.LastFromBotAsync(chat);
        // The score may be typed with a space, and "3 1" is read as 3:1.
        await bot.SendAsync(chat, ann, "3 1", Id(scorePrompt));

        var confirmation = await bot.LastFromBotAsync(chat);
        Assert.Contains("MatchConfirmed", BotFixture.Buttons(confirmation));
        var game = Assert.Single(await GamesOfAsync(chat, Id(confirmation)));
        Assert.Equal((3m, 1m), (game.Score1, game.Score2));
        // The prompts are gone, and Ann's next words in the chat are not read as a score.
        Assert.True((bool)(await bot.MessageAsync(chat, Id(scorePrompt)))["deleted"]!);
        // The /new message is deleted once, and no deletion is refused.
        Assert.Single(await bot.SentAsync(), s => (string)s["method"]! == "deleteMessage" && (long)s["chat_id"]! == chat && (int)s["message_id"]! == Id(start));
        // No record at error level or above was logged while the dialog ran.
        Assert.DoesNotContain(errors.GetSnapshot(), r => r.Level >= LogLevel.Error);
        var since = await bot.LastSeqAsync();
        await bot.SendAsync(chat, ann, "see you");
        // With the dialog over, "see you" draws no bot message.
        Assert.Empty(await bot.SentAsync(since));
    }

    [Fact]
    public async Task TextThatIsNoPlayer_IsQuotedAsWritten_InTheDialogAndInABatch()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);

        await bot.SendAsync(chat, ann, "/new");
        // Text that matches no player is quoted back in the retry prompt exactly as written.
        await bot.SendAsync(chat, ann, "Tom & Jerry <3", Id(await bot.LastFromBotAsync(chat)));
        var prompt = await bot.LastFromBotAsync(chat);
        Assert.StartsWith(string.Format(TranslationBase.Dialog_New_failed_parse_Player2, "Tom & Jerry <3"), (string)prompt["text"]!);
        Assert.True((bool)prompt["reply_markup"]!["force_reply"]!);

        var since = await bot.LastSeqAsync();
        // In a batch, the valid game and the unreadable command are handled separately, and the
        // unreadable part is quoted in the bot's reply.
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1 /new Tom & Jerry <3");
        var failed = string.Format(TranslationBase.New_unrecognizable_Template, "/new Tom & Jerry <3").Trim();
        Assert.Contains(await bot.SentAsync(since), s => (long)s["chat_id"]! == chat && ((string?)s["text"])?.Contains(failed) == true);
    }

    [Fact]
    public async Task DailyScoreLimit_RefusesTheGameThatGoesOverIt()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);
        // `DailyScoreLimit` caps the points a hand may register in one day.
        var limit = bot.Services.GetRequiredService<BotSettings>().Configuration.DailyScoreLimit;

        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1");
        var first = Id(await bot.LastFromBotAsync(chat));
        var hand = Assert.Single(await GamesOfAsync(chat, first)).PlayerHand1Id;
        // 4 points played today: one point more than the rest of the limit is refused.
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} {limit - 4 + 1}:0");

        Assert.Contains(TranslationBase.New_game_Daily_limit_has_reached.Split("{0}")[1].Trim(), (string)(await bot.LastFromBotAsync(chat))["text"]!);
        // Only the 3:1 game's four points are counted for the last day, so the refused game was
        // never stored.
        Assert.Equal(4m, await Games.GetScoreCountAsync(hand, DateTime.Now.AddDays(-1)));
    }

    [Fact]
    public async Task ExpiredGame_IsNotConfirmed()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1");
        var confirmation = Id(await bot.LastFromBotAsync(chat));
        var timeout = bot.Services.GetRequiredService<BotSettings>().Configuration.ConfirmTimeout;
        using (var context = Context())
        {
            var pending = await context.Games.SingleAsync(g => g.TelegramMessageId == confirmation && g.Chat!.TelegramChatId == chat);
            // The submit date is moved back one minute beyond the confirm timeout, so the game is
            // already expired when Bob presses.
            pending.SubmitDate = DateTime.Now - timeout - TimeSpan.FromMinutes(1);
            await context.SaveChangesAsync();
        }

        var answer = await bot.PressAsync(chat, bob, confirmation, "MatchConfirmed");

        Assert.Equal(TranslationBase.Confirmation_expired, (string?)answer["answer"]!["text"]);
        var game = Assert.Single(await GamesOfAsync(chat, confirmation));
        Assert.False(game.IsConfirmed2);
        // An expired game gives no rating change, and its message loses its buttons.
        Assert.Equal(1000, await RatingAsync(game.PlayerHand2Id));
        var message = await bot.MessageAsync(chat, confirmation);
        Assert.Empty(BotFixture.Buttons(message));
        Assert.DoesNotContain("<a", (string)message["text"]!);
    }

    [Fact]
    public async Task QualificationBonus_IsAppliedOncePerPair()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        var chat = await LinkedGroupAsync(cid, ann, bob);
        // Players without hands, so that the players' ids and their hands' ids differ.
        foreach (var user in new[] { cid, ann, bob })
            await bot.SendAsync(chat, user, "hello");
        // Bob registers two games against Ann. Bob is hand 1 and Ann is hand 2 in both.
        await bot.SendAsync(chat, bob, $"/new {await MentionAsync(ann)} 3:1 /new {await MentionAsync(ann)} 3:1");
        var batch = Id(await bot.LastFromBotAsync(chat));
        using (var context = Context())
        {
            // Ann is qualified, Bob is not: the rating goes through the qualification rules.
            var annHand = await context.Hands.SingleAsync(h => h.Id == context.Games.First(g => g.TelegramMessageId == batch && g.Chat!.TelegramChatId == chat).PlayerHand2Id);
            annHand.QualificationPoints = 100;
            annHand.IsRated = true;
            await context.SaveChangesAsync();
        }

        await bot.PressAsync(chat, ann, batch, "MatchConfirmedAll");

        var games = await GamesOfAsync(chat, batch);
        Assert.All(games, g => Assert.True(g.IsConfirmed1 && g.IsConfirmed2));
        // The qualification multiplier applies to the first game of the pair only.
        Assert.Equal([true, false], games.Select(g => g.IsQualifyingMultiplierApplied));
        // With the multiplier, the first game's delta must be more than twice the second's. The
        // message shows both values on failure.
        Assert.True(games[0].RatingDelta1 > 2 * games[1].RatingDelta1, $"{games[0].RatingDelta1} then {games[1].RatingDelta1}");
    }

    [Fact]
    public async Task Revert_IsRefusedToOthersThanChatAdmins_AndAfterRevertTimeoutDays()
    {
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob");
        var chat = await LinkedGroupAsync(ann, bob);
        await bot.SendAsync(chat, ann, $"/new {await MentionAsync(bob)} 3:1");
        var gameMessage = Id(await bot.LastFromBotAsync(chat));
        await bot.PressAsync(chat, bob, gameMessage, "MatchConfirmed");

        // Bob is only a member, not a bot admin of the chat, so his /revert is refused.
        await bot.SendAsync(chat, bob, "/revert", gameMessage);
        Assert.Equal(TranslationBase.Not_allowed_user, (string)(await bot.LastFromBotAsync(chat))["text"]!);

        var configuration = bot.Services.GetRequiredService<BotSettings>().Configuration;
        var days = configuration.RevertTimeoutDays;
        // The configuration object comes from the shared service container. The finally block
        // restores the value so other tests see the normal setting.
        configuration.RevertTimeoutDays = -1; // the game message is older than that
        try
        {
            await bot.SendAsync(chat, ann, "/revert", gameMessage);
        }
        finally
        {
            configuration.RevertTimeoutDays = days;
        }
        // The refusal text is formatted with the limit in force at the time, here -1.
        Assert.Equal(string.Format(TranslationBase.Revert_timeout, -1), (string)(await bot.LastFromBotAsync(chat))["text"]!);
        // A refused revert leaves the game confirmed.
        Assert.True(Assert.Single(await GamesOfAsync(chat, gameMessage)).IsConfirmed2);
    }

    /// <summary>
    /// Each call opens a new database context on the bot's connection string. Callers wrap it in
    /// `using` so it is disposed.
    /// </summary>
    private TTRatingDB Context() => new(bot.Services.GetRequiredService<ILoggerFactory>(),
        bot.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")!, false);
}
