/*
 * Outcomes an account removal request can report, from registration through completion.
 */
namespace ALDENO.API.Models;

public enum AccountRemovalStatus
{
    Registered,
    AlreadyRegistered,
    AccountNotFound,
    Failed,
    Completed
}
