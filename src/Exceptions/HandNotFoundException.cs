/*
 * Exception for a missing player hand; only the int constructor sets HandId, which otherwise stays
 * null.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class HandNotFoundException : Exception
{
    public int? HandId { get; }
    
    public HandNotFoundException() : base("Player hand not found") { }
    public HandNotFoundException(int handId) : base($"Player hand {handId} not found") { this.HandId = handId; }
}
