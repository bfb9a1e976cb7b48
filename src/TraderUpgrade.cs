namespace GuestMedic;

/// <summary>
/// The values index TraderRules' price and weight tables, so the order is fixed: Health must stay
/// at 3.
/// </summary>
internal enum TraderUpgrade
{
    Strength, GrabRange, SprintSpeed, Health, DeathHeadBattery, TumbleLaunch, ExtraJump, Stamina, CrouchRest
}
