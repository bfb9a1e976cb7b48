// Stand-in for the optional mod RoleShuffle: the namespaces the plugin names and the role
// runtimes that it looks up by name (REPOJP.StageRoles.EventRoleRuntime, UtilityRoleRuntime).
namespace RoleShuffle { public static class RoleShuffleInfo { public const string Guid = "REPOJP.RoleShuffle"; } }
namespace RoleShuffle.Logic { public static class RoleLogic { } }
namespace REPOJP.StageRoles
{
    public static class EventRoleRuntime { }
    public static class UtilityRoleRuntime { }
}
