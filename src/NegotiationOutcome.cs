namespace GuestMedic;

/// <summary>
/// Result of an extraction negotiation: the value rises, stays or falls.
/// </summary>
internal enum NegotiationOutcome
{
    Unchanged, Success, Failure
}
