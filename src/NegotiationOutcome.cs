namespace GuestMedic;

internal enum NegotiationOutcome
{
    Unchanged, Success, Failure
}
