// Stand-in for the optional mod VeteranEnemies: it makes some enemies elite; the plugin looks up
// VeteranEnemies.Plugin.Elite(Enemy) by name, which gives the enemy's elite record or null.
using UnityEngine;

namespace VeteranEnemies
{
    /// <summary>The mod's mark on an elite enemy.</summary>
    public class EliteEnemy : MonoBehaviour { }

    public static class Plugin
    {
        public static EliteEnemy Elite(Enemy enemy) => enemy ? enemy.GetComponent<EliteEnemy>() : null;

        /// <summary>The mod makes the enemy elite.</summary>
        public static void MakeElite(Enemy enemy) { if (enemy && !Elite(enemy)) enemy.gameObject.AddComponent<EliteEnemy>(); }
    }
}
