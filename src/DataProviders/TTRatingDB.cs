using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// The bot's database on MariaDB. The schema is made from this model by EnsureCreated.
/// </summary>
public class TTRatingDB(ILoggerFactory loggerFactory, string connectionString, bool isDebug) : DbContext
{
    /// <summary>The server version is fixed, so no connection is opened to detect it.</summary>
    public static readonly ServerVersion ServerVersion = new MariaDbServerVersion(new Version(10, 11));

    public DbSet<PlayerModel> Players => Set<PlayerModel>();
    public DbSet<HandModel> Hands => Set<HandModel>();
    public DbSet<GameModel> Games => Set<GameModel>();
    public DbSet<ChatModel> Chats => Set<ChatModel>();
    public DbSet<DialogModel> Dialogs => Set<DialogModel>();
    public DbSet<TournamentModel> Tournaments => Set<TournamentModel>();
    public DbSet<ImportModel> Imports => Set<ImportModel>();
    public DbSet<RefreshTokenModel> RefreshTokens => Set<RefreshTokenModel>();
    public DbSet<TelegramTokenModel> TelegramTokens => Set<TelegramTokenModel>();
    public DbSet<FcmTokenModel> FcmTokens => Set<FcmTokenModel>();
    public DbSet<ExceptionLogModel> ExceptionLogs => Set<ExceptionLogModel>();
    public DbSet<ImageModel> Images => Set<ImageModel>();
    public DbSet<PrivateMessagesModel> PrivateMessages => Set<PrivateMessagesModel>();
    public DbSet<AccountRemovalModel> AccountRemovals => Set<AccountRemovalModel>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder
            .UseMySql(connectionString, ServerVersion, mySql => mySql.UseNetTopologySuite())
            .UseLoggerFactory(loggerFactory)
            .EnableSensitiveDataLogging(isDebug);
    }

    /// <summary>Enums are stored as their names, which the models' enum(...) column types list.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<HandType>().HaveConversion<string>();
        configurationBuilder.Properties<TopInterval>().HaveConversion<string>();
        configurationBuilder.Properties<ImageType>().HaveConversion<string>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasCharSet("utf8mb4");
        modelBuilder.Entity<PlayersChatsModel>().HasKey(pc => new { pc.PlayersId, pc.ChatsId });
        modelBuilder.Entity<PlayersChatsModel>().HasOne(pc => pc.Player).WithMany(p => p.PlayersChats).HasForeignKey(pc => pc.PlayersId);
        modelBuilder.Entity<PlayersChatsModel>().HasOne(pc => pc.Chat).WithMany(c => c.PlayersChats).HasForeignKey(pc => pc.ChatsId);
        modelBuilder.Entity<ChatModel>().HasMany(c => c.Admins).WithMany(p => p.AdminChats).UsingEntity(j => j.ToTable("ChatAdmins"));
        modelBuilder.Entity<ChatModel>().HasOne(c => c.LastMessagePlayer).WithMany().HasForeignKey(c => c.LastMessagePlayerId);
        modelBuilder.Entity<GameModel>().Property(g => g.IsValuable)
            .HasComputedColumnSql("IsConfirmed1 AND IsConfirmed2 AND DiscardedById IS NULL");
        // The player search's boolean MATCH names exactly these columns, in this order.
        modelBuilder.Entity<PlayerModel>().HasIndex(p => new { p.CustomName, p.Name, p.TelegramUsername, p.RttfUsername }).IsFullText();
        modelBuilder.Entity<ExceptionLogModel>().Property(e => e.AdditionalInfo).HasConversion(
            v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
            v => JsonSerializer.Deserialize<Dictionary<string, object>>(v, (JsonSerializerOptions?)null));
        // A hand is always read with its player (names, Telegram ids, the external flag) and a game
        // with its chat (where to answer): both load without an Include.
        modelBuilder.Entity<HandModel>().Navigation(h => h.Player).AutoInclude();
        modelBuilder.Entity<GameModel>().Navigation(g => g.Chat).AutoInclude();
    }
}
