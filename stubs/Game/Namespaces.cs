// Stand-in for namespaces of the game's assembly that the plugin names in using lines
// (the game's localization and its Klattersynth speech library).
namespace Localization { public static class LocalizationKeys { } }
namespace Strobotnik.Klattersynth { public class Speech : UnityEngine.MonoBehaviour { } }
