namespace GuestMedic;

internal sealed class WideEyeCrystalGate
{
}
