using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;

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

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasCharSet("utf8mb4");
        modelBuilder.Entity<PlayersChatsModel>().HasKey(pc => new { pc.PlayersId, pc.ChatsId });
    }
}
