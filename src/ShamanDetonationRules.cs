namespace GuestMedic;

internal sealed class ShamanDetonationRules<T>
{
}
