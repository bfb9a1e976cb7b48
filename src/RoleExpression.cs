namespace GuestMedic;

/// <summary>
/// Expression slots read with NativeContext.ExpressionActive. Victory is the joyful expression
/// (slot 6, as the Eater reads it).
/// </summary>
internal static class RoleExpression
{
    internal const int Victory = 6;
}
