/*
 * Enumerates kinds of push notification; Unknown is zero and so the default value.
 */
namespace ALDENO.PushNotifications;

public enum PushType
{
    Unknown,
    Information,

    NewGame,

    GameConfirmed,

    GameDiscarded,

    GameReverted,

    QualificationPassed,

    ConfirmReminder,

    Inactive ,
    
    NewMessage, 
}
