namespace GuestMedic;

internal sealed class SparkyBurst
{
}
