namespace GuestMedic;

internal enum TraderUpgrade
{
    Health, Stamina, ExtraJump, TumbleLaunch, SprintSpeed, Strength, GrabRange, DeathHeadBattery
}
