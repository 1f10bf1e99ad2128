using Microsoft.Extensions.Logging;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.Actions;

/// <summary>
/// What every action hands on to <see cref="ActionsBase"/>, resolved as one argument.
/// </summary>
public record RouterParameters(ILogger<ActionsBase> Logger, IDbService Database, BotSettings BotSettings);
