/*
 * Outcomes of registering a game; Success is zero and so the default value.
 */
namespace ALDENO.Types;

public enum GameRegistrationStatus
{
    Success,
    DailyLimitReached,
    Failure,
    PlayerNotFound,
    SelfPlay,
    ChatNotFound,
    InvalidScore,
    ConfirmationImpossible
}
