// Stand-in for the game's players: avatars, health, tumble, controller, death head, voice and text-to-speech.
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
}

public class PlayerHealth : MonoBehaviour
{
}

public class PlayerTumble : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
}

public class PlayerDeathHead : MonoBehaviour
{
}

public class PlayerVoiceChat : MonoBehaviour
{
}

public class TTSVoice : MonoBehaviour
{
}
public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, Rotate, Tumble, Inventory1, Inventory2, Inventory3, Chat, Menu }
