/*
 * Lists two bot kinds whose member names are lowercase identifiers with underscores.
 */
namespace ALDENO.Types;

public enum BotType
{
    tt_rating_bot,
    tt_rating_dev_bot,
}
