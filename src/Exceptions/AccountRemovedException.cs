namespace ALDENO.Exceptions;

/// <summary>
/// Exception thrown when user attempts to authenticate with a deleted account
/// </summary>
public class AccountRemovedException : Exception
{
    public string? Email { get; }

    /// <summary>
    /// Used when the email is unknown; Email stays null.
    /// </summary>
    public AccountRemovedException() 
        : base("Account has been deleted and cannot be used for authentication.")
    {
    }

    /// <summary>
    /// The email is placed in the message text as well as in Email.
    /// </summary>
    public AccountRemovedException(string email) 
        : base($"Account with email '{email}' has been deleted and cannot be used for authentication.")
    {
        Email = email;
    }
}
