using Microsoft.OpenApi.Attributes;

namespace ALDENO.Types.ApiResponses;

/// <summary>
/// Numbers follow declaration order, and Exception is 0. New codes belong at the end so that
/// existing values stay stable.
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// Unclassified exception occurred
    /// </summary>
    [Display("Unclassified Exception")]
    Exception,
    
    /// <summary>
    /// Login or password is incorrect
    /// </summary>
    [Display("Invalid Credentials")]
    InvalidCredentials,
    
    /// <summary>
    /// The account has been deleted
    /// </summary>
    [Display("Account Deleted")]
    AccountDeleted, 
    
    /// <summary>
    /// Authentication token is invalid
    /// </summary>
    [Display("Invalid Token")]
    InvalidToken, 
    
    /// <summary>
    /// No email provided for password reset
    /// </summary>
    [Display("No Email Detected")]
    NoEmailDetected, 
    
    /// <summary>
    /// Reset token not found or expired
    /// </summary>
    [Display("Token Not Found")]
    TokenNotFound, 
    
    /// <summary>
    /// Telegram authentication token is invalid
    /// </summary>
    [Display("Invalid Telegram Token")]
    InvalidTelegramToken, 
    
    /// <summary>
    /// Player not found in the database
    /// </summary>
    [Display("Player Not Found")]
    PlayerNotFound, 

    /// <summary>
    /// Required feature is not implemented
    /// </summary>
    [Display("Not Implemented")]
    NotImplemented, 
    
    /// <summary>
    /// Request did not include credentials of administrator account
    /// </summary>
    [Display("Admin Access Required")]
    AdminAccessRequired, 
    
    /// <summary>
    /// Game not found in the database
    /// </summary>
    [Display("Game Not Found")]
    GameNotFound,
    
    /// <summary>
    /// Game already discarded
    /// </summary>
    [Display("Game Already Discarded")]
    GameAlreadyDiscarded,
    
    /// <summary>
    /// Game already confirmed
    /// </summary>
    [Display("Game Already Confirmed")]
    GameAlreadyConfirmed,
    
    /// <summary>
    /// Game expired
    /// </summary>
    [Display("Game Expired")]
    GameExpired,
}
