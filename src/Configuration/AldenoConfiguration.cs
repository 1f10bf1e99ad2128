using ALDENO.Types;

namespace ALDENO.Configuration;

/// <summary>
/// Settings of section "AldenoConfiguration". The static members are constants of the rating rules
/// and of Telegram's limits: configuration binding does not fill them.
/// </summary>
public class AldenoConfiguration
{
    /// <summary>Qualification points a hand needs to count as qualified.</summary>
    public static int EloQualificationPoints { get; set; } = 10;
    /// <summary>Elo factor used while the qualification bonus is calculated.</summary>
    public static int EloQualificationCoefficient { get; set; } = 80;
    public static string LanguageCode { get; set; } = "en";
    /// <summary>Telegram's limit for the text of one message.</summary>
    public static int MaxMessageLength { get; set; } = 4096;
    public static int PageSize { get; set; } = 10;
    /// <summary>A winner this far ahead of the loser gets no RTTF rating change.</summary>
    public static int RttfPlayersDifference { get; set; } = 100;
    public static int TopLimitOnTraffic { get; set; } = 100;
    public static int TournamentUploadGameResultsMaximumPeriodInDays { get; set; } = 14;

    public int AvatarMaxSize { get; set; } = 256;
    public string AvatarsPath { get; set; } = "avatars";
    public TimeSpan AvatarUpdateInterval { get; set; } = TimeSpan.FromDays(1);
    public TimeSpan ConfirmTimeout { get; set; } = TimeSpan.FromDays(3);
    public TimeSpan ConfirmReminderInterval { get; set; } = TimeSpan.FromHours(12);
    public int DailyScoreLimit { get; set; } = 50;
    public TimeSpan QualificationTimeout { get; set; } = TimeSpan.FromDays(30);
    public long SuperAdmin { get; set; }
    public string SuperAdminLanguageCode { get; set; } = "en";
    public TopInterval TopIntervalInChat { get; set; } = TopInterval.Monthly;
    public int TopLimitInChat { get; set; } = 10;
    public int TopLimitInPM { get; set; } = 20;
    public int TopLimitChats { get; set; } = 10;
    public int MinimalChatMemberCount { get; set; } = 3;
    public int StartRatingElo { get; set; } = 1000;
    public int MaxGamesPerMessage { get; set; } = 10;
    public int RevertTimeoutDays { get; set; } = 7;
    public TimeSpan ChatUpdateInterval { get; set; } = TimeSpan.FromDays(1);
    public int InactiveQualificationDays { get; set; } = 180;
    public int InactiveQualificationPoints { get; set; } = 0;
    public int InactiveQualificationWarningDays { get; set; } = 150;
    public int GameYears { get; set; } = 1;
    /// <summary>Minutes after which an unfinished dialog expires.</summary>
    public int DialogTimeout { get; set; } = 10;
    public TimeSpan TournamentImportTimeout { get; set; } = TimeSpan.FromDays(14);
    public int GeoSearchPrecisionInMeters { get; set; } = 1000;
}
