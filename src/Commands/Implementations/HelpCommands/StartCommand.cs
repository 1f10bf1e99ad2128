/*
 * Handles /start and its deep-link parameters. ParseMessage reads the text after the first entity
 * and fills a StartCommandData model with a StartType and its arguments. The parameter is either
 * an underscore-separated keyword form such as myinfo_12345 or, when no keyword matches, a
 * Base64Url payload. ExecuteAsync acts only in private chats and routes on Model.Type to the help,
 * history, chat settings or login action. ParseMessage must run first, because ExecuteAsync reads
 * only the model it filled.
 */
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using Microsoft.Extensions.Logging;
using ALDENO.Commands.Models;
using ALDENO.Types;

namespace ALDENO.Commands.Implementations.HelpCommands
{
    public class StartCommand : AbstractCommand
    {
        private ILogger<StartCommand> _logger;
        private const string COMMAND_NAME = "/start";

        private HelpAction _helpSR;
        private HistoryAction _historySR;
        private ChatSettingsAction _chatSettings;
        private LoginAction _loginSR;

        public StartCommand(ILogger<StartCommand> _logger, HelpAction _helpSR, HistoryAction _historySR,
            ChatSettingsAction _chatSettings, LoginAction _loginSR)
        {
            this._logger = _logger;
            this._helpSR = _helpSR;
            this._historySR = _historySR;
            this._chatSettings = _chatSettings;
            this._loginSR = _loginSR;

            Model = new StartCommandData();
        }

        internal StartCommandData Model { get; set; }

        /// <summary>
        /// Returns null when the message is not /start or has no entities or no text. Otherwise it
        /// returns itself with Model.Type set, or throws for a bad user token, a parsed StartType
        /// with no case below, or a Base64 payload it does not recognise.
        /// </summary>
        internal override AbstractCommand ParseMessage()
        {
            Model.Command = Message!.GetCommandName(COMMAND_NAME);
            if (Model.Command is null || Message.Entities is null || Message.Text is null)
            {
                return null;
            }

            // Entities[0] is taken as the /start entity, and everything after it, trimmed, becomes
            // the raw parameter. For example, "/start myinfo_12345_678" gives "myinfo_12345_678".
            var _paramRAW = Message.Text[(Message.Entities[0].Offset + Message.Entities[0].Length)..].Trim();
            // Splitting on underscores with empty entries removed gives myinfo, 12345, 678. The
            // Enum.TryParse below ignores case, and IsDefined rejects numeric strings that parse
            // to values with no named member.
            var _parameters = _paramRAW.Split('_', StringSplitOptions.RemoveEmptyEntries);

            //примеры: /start, /start myinfo, /start myinfo_12345, /start qual, etc
            if (_parameters.Length > 0 && Enum.TryParse(typeof(StartCommandData.StartType), _parameters[0], true,
                    out var _startParam) && Enum.IsDefined(typeof(StartCommandData.StartType), _startParam))
            {
                // MyInfo and ChatCoordinates fall back to Default with a logged warning when their
                // id does not parse. UserToken throws instead.
                switch ((StartCommandData.StartType)_startParam)
                {
                    case StartCommandData.StartType.MyInfo:
                        // From myinfo_12345_678, 12345 becomes TargetHandId and the optional third
                        // part 678 becomes FilterPlayerId. A non-numeric third part is ignored,
                        // leaving the filter unset.
                        if (_parameters.Length > 1 && int.TryParse(_parameters[1], out var _handId))
                        {
                            Model.TargetHandId = _handId;
                            Model.Type = (StartCommandData.StartType)_startParam;
                            if (_parameters.Length > 2 && int.TryParse(_parameters[2], out var _filterplayerId))
                            {
                                Model.FilterPlayerId = _filterplayerId;
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Unable to parse player id: " + _paramRAW);
                            Model.Type = StartCommandData.StartType.Default;
                        }
                        break;
                    case StartCommandData.StartType.ChatCoordinates:
                        // The id must parse as an int. A bare chatcoordinates keyword, or one with
                        // a non-numeric id, leaves the type at Default.
                        if (_parameters.Length > 1 && int.TryParse(_parameters[1], out var _chatId))
                        {
                            Model.ChatId = _chatId;
                            Model.Type = (StartCommandData.StartType)_startParam;
                        }
                        else
                        {
                            _logger.LogWarning("Unable to parse chat id: " + _paramRAW);
                            Model.Type = StartCommandData.StartType.Default;
                        }
                        break;
                    // These types take no arguments, so any extra underscore parts are ignored.
                    case StartCommandData.StartType.AboutIdealGame:
                    case StartCommandData.StartType.AboutRanking:
                    case StartCommandData.StartType.AboutQualifying:
                    case StartCommandData.StartType.Default:
                        Model.Type = (StartCommandData.StartType)_startParam;
                        break;
                    case StartCommandData.StartType.UserToken:
                        // The token must be a second part that parses as a Guid. Unlike the id
                        // cases, a missing or unparsable token throws ArgumentException out of
                        // ParseMessage.
                        if (_parameters.Length < 2 || Guid.TryParse(_parameters[1], out var _guid) == false)
                        {
                            var _error = "User token not exists or invalid.";
                            _logger.LogError(_error);
                            throw new ArgumentException(_error);
                        }

                        Model.Type = (StartCommandData.StartType)_startParam;
                        Model.UserToken = _guid;
                        break;
                    default:
                        // Any other named StartType ends here and throws, including SearchSwitch
                        // typed as a plain keyword; SearchSwitch is set only through the Base64
                        // path.
                        throw new NotImplementedException(string.Format("Unexpected behavior for {0} parameter", (StartCommandData.StartType)_startParam));
                }
            }
            else
            {
                if (String.IsNullOrWhiteSpace(_paramRAW))
                {
                    // No start parameter - working as simple Start command
                    Model.Type = StartCommandData.StartType.Default;
                }
                else
                {
                    // Base64Url encoded start parameter
                    ParseBase64Parameter(_paramRAW);
                }
            }

            return this;
        }

        /// <summary>
        /// Decodes the Base64Url string and splits it at the first '=' only, so the value may
        /// itself contain '='; a decoded "SearchSwitch=a=b" gives the search string "a=b". The key
        /// is compared case-sensitively with the enum name. Any other key, or a payload without
        /// '=', throws NotImplementedException.
        /// </summary>
        private void ParseBase64Parameter(string paramString)
        {
            var _arrParams = Helpers.Helper.FromBase64Url(paramString).Split('=', 2);
            if (_arrParams.Length > 1)
            {
                if (_arrParams[0] == StartCommandData.StartType.SearchSwitch.ToString())
                {
                    Model.Type = StartCommandData.StartType.SearchSwitch;
                    Model.SearchString = _arrParams[1];
                    return;
                }
            }
            throw new NotImplementedException("Unexpected Base64 parameter content: " + paramString + ".");
        }

        /// <summary>
        /// BotClient, Message and Player are checked first, so a missing one throws
        /// ArgumentNullException before any action runs.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(BotClient, nameof(BotClient));
            ArgumentNullException.ThrowIfNull(Message, nameof(Message));
            ArgumentNullException.ThrowIfNull(Player, nameof(Player));

            // Set before the private-chat check, so the flag is false even when a group message
            // returns early.
            LogChatLastMessage = false;
            // 5. COMAND ONLY IN PRIVATE CHAT ---------------------------------------------------------
            if (Message.Chat.Type != Telegram.Bot.Types.Enums.ChatType.Private)
                return;

            // The help action is initialised up front because several branches, including the
            // default, use it. The history, chat settings and login actions are initialised only
            // inside their own branch.
            var _help = InitializeAction(_helpSR);

            switch (Model.Type)
            {
                case StartCommandData.StartType.AboutQualifying:
                    await _help.AboutQualifyingAsync(Message, _help.Translation(), cancellationToken);
                    return;

                case StartCommandData.StartType.AboutIdealGame:
                    await _help.AboutIdealGameAsync(Message, _help.Translation(), cancellationToken);
                    return;

                case StartCommandData.StartType.AboutRanking:
                    await _help.AboutRankingAsync(Message, _help.Translation(), cancellationToken);
                    return;

                case StartCommandData.StartType.MyInfo:
                    // purpose : show myinfo on particular HAND
                    var _history = InitializeAction(_historySR);
                    // Built from the sender's user id and passed to both history calls below.
                    var _tids = new TelegramIds(Message.From!.Id);

                    // ParseMessage sets MyInfo only together with a TargetHandId, so this guard
                    // fires only for a model filled some other way.
                    ArgumentNullException.ThrowIfNull(Model.TargetHandId, nameof(Model.TargetHandId));

                    // The unfiltered call also receives the player and the message, while the
                    // filtered call takes only the hand id, the filter id and the ids.
                    if (Model.FilterPlayerId is null)
                    {
                        await _history.ShowHandHistoryAsync(Player!, Model.TargetHandId!.Value, _tids, Message, cancellationToken);
                    }
                    else
                    {
                        await _history.ShowHandHistoryFilteredAsync(Model.TargetHandId!.Value, Model.FilterPlayerId!.Value, _tids, cancellationToken);
                    }
                    break;

                case StartCommandData.StartType.ChatCoordinates:
                    // purpose : request location to link with group
                    await InitializeAction(_chatSettings).ShowChatLocationAsync(Message, Player!, Model, cancellationToken);
                    break;

                case StartCommandData.StartType.SearchSwitch:
                    await _help.SearchSwitchMessage(Player!, Model, cancellationToken);
                    break;

                case StartCommandData.StartType.UserToken:
                    var _login = InitializeAction(_loginSR);
                    // ParseMessage always sets UserToken together with this type, so the guard
                    // matters only for a model set elsewhere.
                    ArgumentNullException.ThrowIfNull(Model.UserToken, nameof(Model.UserToken));
                    await _login.ShowAuthenticationAsync(Player!, Model.UserToken!.Value, cancellationToken);
                    break;

                case StartCommandData.StartType.Default:
                // Default, and any StartType without its own case here, shows the welcome message
                // built from the model.
                default:
                    await _help.WelcomeAsync(Message, Model, cancellationToken);
                    break;
            }
        }
    }
}
