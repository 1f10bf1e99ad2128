using System.Reflection;
using Microsoft.Extensions.Hosting;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Helpers;
using ALDENO.Services.Abstractions;
using ALDENO.Extensions;
using ALDENO.Configuration;
using ALDENO.Types.ApiResponses;
using ALDENO.DataProviders.Abstractions;
using System.Net;
using ALDENO.DataProviders.Models;

namespace ALDENO.Services;

/// <summary>
/// Provides functionality for managing system-level operations, such as exception logging and application status monitoring.
/// </summary>
/// <remarks>The SystemService is responsible for handling system-level tasks, including logging exceptions to a
/// database and notifying administrators via Telegram. It also monitors application status and database availability.
/// This service is typically used to centralize error management and operational monitoring, ensuring that critical
/// issues are recorded and communicated appropriately.</remarks>
public class SystemService : ISystemService
{
    private readonly IDbService _database;
    private readonly IPlayerService _playerService;
    private readonly ITelegramBotClient _botClient;
    private readonly AldenoConfiguration _configuration;
    private readonly IHostEnvironment _env;

    /// <summary>
    /// Repeats of the same error within this window are folded into one summary message instead of
    /// a full report each time.
    /// </summary>
    private static readonly TimeSpan _repeatWindow = TimeSpan.FromMinutes(1);
    /// <summary>
    /// These fields are static, so the repeat tracking is shared by every instance of the service,
    /// not kept per request. The background tasks read and write them one at a time, under
    /// _reportLock.
    /// </summary>
    private static string? _lastErrorKey = null;
    private static string? _lastErrorMessage = null;
    private static int _repeatCount = 0;
    private static readonly SemaphoreSlim _reportLock = new(1, 1);
    /// <summary>
    /// DateTime.MinValue means no repeat is currently being timed. It is reset to this whenever a
    /// new error key arrives.
    /// </summary>
    private static DateTime _firstRepeatTime = DateTime.MinValue;

    public SystemService(IDbService _database, IPlayerService _playerService, ITelegramBotClient _botClient, AldenoConfiguration _configuration, IHostEnvironment _env)
    {
        this._database = _database;
        this._playerService = _playerService;
        this._botClient = _botClient;
        this._configuration = _configuration;
        this._env = _env;
    }

    /// <summary>
    /// Retrieves the current system status, including environment details, versioning information, and service
    /// availability.
    /// </summary>
    /// <remarks>The method returns diagnostic details such as the database connection status and
    /// configuration flags, which can be useful for monitoring and troubleshooting the application.</remarks>
    /// <returns>A task that represents the asynchronous operation. The task result contains a <see
    /// cref="SystemStatusResponse"/> object with information about the application environment, version, database
    /// status, proxy usage, and the current server time.</returns>
    public async Task<SystemStatusResponse> GetSystemStatusAsync()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        var databaseStatus = await CheckDatabaseAvailabilityAsync();

        return new SystemStatusResponse
        {
            EnvironmentName = _env.EnvironmentName,
            Version = version,
            DatabaseStatus = databaseStatus,
            UseRttfProxy = RttfConfiguration.UseProxy,
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Verifies whether the database is available and able to process requests.
    /// </summary>
    /// <remarks>The method returns 'Ok' if the database is available, or a failure message if an
    /// exception is encountered.</remarks>
    /// <returns>A string indicating the database status: 'Ok' if the database is available; otherwise, a failure message
    /// describing the issue.</returns>
    private async Task<string> CheckDatabaseAvailabilityAsync()
    {
        try
        {
            // Any database call that succeeds counts as available. The result is discarded, so an
            // empty result for id 1 still reports "Ok".
            await _playerService.GetPlayerAsync(1);
            return "Ok";
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a status string rather than thrown, so the status
            // endpoint still answers when the database is down.
            return "Failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Logs an exception with contextual information and sends a notification to the administrator.
    /// </summary>
    /// <remarks>This method asynchronously records exception details—including user identifiers,
    /// error messages, stack traces, device information, and additional context—for diagnostic and monitoring
    /// purposes. If the exception is repetitive, the administrator receives a summary of the repetitions at most
    /// once per time window instead of a full report.</remarks>
    /// <param name="userId">The unique identifier of the user associated with the exception. Must be a valid user ID; pass 0 if not
    /// applicable.</param>
    /// <param name="message">A brief description of the exception that occurred. Cannot be null.</param>
    /// <param name="stackTrace">The stack trace of the exception, if available. Can be null or empty if the stack trace is not
    /// accessible.</param>
    /// <param name="deviceInfo">Information about the device on which the exception occurred, such as device type, operating system, or
    /// model. May be null.</param>
    /// <param name="appVersion">The version of the application where the exception was encountered. Used to correlate errors with specific
    /// application releases.</param>
    /// <param name="additionalInfo">Additional contextual information related to the exception, provided as key-value pairs. Can be null or an
    /// empty dictionary if no extra details are available.</param>
    public void LogException(int userId, string message, string? stackTrace, string deviceInfo, Version appVersion, Dictionary<string, object>? additionalInfo)
    {
        // Fire-and-forget: the caller returns at once. An exception from the lookup, the save or
        // the Telegram send is never observed by the caller. Because saving comes first, a failed
        // save also skips the notification.
        _ = Task.Run(async () =>
        {
            (string playerName, string playerLink) = await GetPlayerNameAndLinkAsync(userId);
            // This is the server assembly version, kept apart from appVersion, which is the
            // client's version.
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

            var log = new ExceptionLogModel()
            {
                PlayerId = userId != 0 ? userId : null,
                Message = message,
                StackTrace = stackTrace,
                DeviceInfo = deviceInfo,
                AppVersion = appVersion.ToString(),
                Version = version,
                AdditionalInfo = additionalInfo
            };
            await _database.SaveExceptionLogAsync(log);

            await _reportLock.WaitAsync();
            try
            {
                await ReportToTelegramAdminAsync(playerName, playerLink, message, stackTrace, deviceInfo, appVersion, additionalInfo);
            }
            finally
            {
                _reportLock.Release();
            }
        });
    }

    private async Task ReportToTelegramAdminAsync(string playerName, string playerLink, string message, string? stackTrace, string deviceInfo, Version appVersion, Dictionary<string, object>? additionalInfo)
    {
        // Errors count as the same when both the message and the stack trace match. A null stack
        // trace gives the same key as an empty one.
        string errorKey = message + "|" + stackTrace;
        var now = DateTime.UtcNow;
        var translation = Helper.GetTranslation(CultureInfoHelper.GetCultureInfo(_configuration.SuperAdminLanguageCode));

        // Only the immediately previous error is remembered. An unrelated error in between ends
        // the run and resets the count.
        if (errorKey == _lastErrorKey)
        {
            _repeatCount++;
            if (_repeatCount == 1)
            {
                // The window starts at the first repeat, not at the original report. The original
                // was already sent in full.
                _firstRepeatTime = now;
            }

            // Уведомляем о повторяющейся ошибке если прошло больше минуты с первого повтора
            if (now - _firstRepeatTime >= _repeatWindow)
            {
                string alertText = string.Format(translation.Exception_repeatable_log, _repeatCount, WebUtility.HtmlEncode(message));
                await _botClient.SendMessage(_configuration.SuperAdmin, alertText, ParseMode.Html);

                // Сброс окна повторов
                _firstRepeatTime = _firstRepeatTime.Add(_repeatWindow);
                while (now - _firstRepeatTime >= _repeatWindow)
                {
                    _firstRepeatTime = _firstRepeatTime.Add(_repeatWindow);
                }
            }
        }
        else
        {
            // Если прошлый, не уведомлённый о повторности, тоже сообщим его
            if (_repeatCount > 1 && now - _firstRepeatTime <= _repeatWindow)
            {
                string alertText = string.Format(translation.Exception_repeatable_log, _repeatCount, WebUtility.HtmlEncode(_lastErrorMessage));
                await _botClient.SendMessage(_configuration.SuperAdmin, alertText, ParseMode.Html);
            }

            _lastErrorKey = errorKey;
            _lastErrorMessage = message;
            _repeatCount = 0;
            _firstRepeatTime = DateTime.MinValue;

            var sb = new System.Text.StringBuilder();
            if (additionalInfo != null)
            {
                foreach (var kv in additionalInfo)
                {
                    // Values are formatted with their own ToString. The whole block is
                    // HTML-encoded later, so its keys and values cannot inject markup.
                    sb.Append($"\n{kv.Key}: {kv.Value}");
                }
            }

            string additionalInfoHandled = sb.ToString();

            // The message is sent with HTML parse mode, so every free-text argument is encoded.
            // playerLink is not encoded because it is built as markup.
            string text = string.Format(translation.Exception_log,
                playerLink,
                WebUtility.HtmlEncode(playerName),
                WebUtility.HtmlEncode(deviceInfo),
                appVersion,
                WebUtility.HtmlEncode(message),
                WebUtility.HtmlEncode(stackTrace),
                WebUtility.HtmlEncode(additionalInfoHandled)
                );

            await _botClient.SendMessage(_configuration.SuperAdmin, text, ParseMode.Html);
        }
    }

    /// <summary>
    /// Retrieves the display name and a formatted link for the player associated with the specified user ID.
    /// </summary>
    /// <remarks>If the specified user ID is 0 or no player is found, the returned name and link will be
    /// "N/A". For Telegram users, the link will be a formatted Telegram profile link; otherwise, the HTML-encoded name
    /// is returned as the link.</remarks>
    /// <param name="userId">The unique identifier of the player. Must be non-negative.</param>
    /// <returns>A tuple containing the player's display name and a formatted link to their profile. If the player is not found,
    /// both values are set to "N/A". For Telegram users, the link is a Telegram profile URL; otherwise, the HTML-encoded
    /// name is returned as the link.</returns>
    private async Task<(string playerName, string playerLink)> GetPlayerNameAndLinkAsync(int userId)
    {
        string playerName = "N/A";
        string playerLink = "N/A";

        if (userId != 0)
        {
            var playerModel = await _playerService.GetPlayerAsync(userId);
            playerName = playerModel?.GetDisplayName() ?? "N/A";
            // Only Telegram users get a profile link. Other players show their plain name in the
            // link slot, HTML-encoded as the link's name is.
            playerLink = playerModel != null && playerModel.IsTelegramUser()
                ? Helper.CreateUserLink(playerModel.TelegramUserId!.Value, playerName)
                : WebUtility.HtmlEncode(playerName);
        }
        return (playerName, playerLink);
    }
}
