// Stand-in additions to Unity's AI navigation that the enemies' callers use: agent type and area mask, query filters, path queries.
namespace UnityEngine.AI
{
    public partial struct NavMeshQueryFilter { public int agentTypeID { get; set; } public int areaMask { get; set; } }
    public static partial class NavMesh
    {
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(source, out hit, maxDistance, filter.areaMask);
        public static bool CalculatePath(Vector3 a, Vector3 b, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(a, b, filter.areaMask, path);
    }
}
