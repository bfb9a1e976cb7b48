// Stand-in for the game's players: avatars, health, tumble, controller, death head, voice and text-to-speech.
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
}

public partial class PlayerHealth : MonoBehaviour
{
}

public partial class PlayerTumble : MonoBehaviour
{
}

public partial class PlayerController : MonoBehaviour
{
}

public partial class PlayerDeathHead : MonoBehaviour
{
}

public partial class PlayerVoiceChat : MonoBehaviour
{
}

public partial class TTSVoice : MonoBehaviour
{
}
public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, Rotate, Tumble, Inventory1, Inventory2, Inventory3, Chat, Menu }
