// Stand-in for the game's own classes (global namespace, as the plug-in names them), which can't be had
// here. It holds only the members that the plug-in and the host use. The host fills them as the game
// would; GenericHail plays the game's greeting sound, and the methods the plug-in patches are kept from
// being inlined so that Harmony can patch them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameData
{
    public static Misc Misc;
    public static float SFXVol;
    public static float MasterVol;
    public static AudioSource PlayerAud;
    public static PlayerControl PlayerControl;
    public static bool PlayerTyping;
    public static GameObject HighlightedItem;
    public static List<string> CompletedQuests = new List<string>();
}

public class Misc
{
    public AudioClip HailSound;
    public AudioClip ReplySound;
}

public static class InputManager
{
    public static KeyCode Greeting = KeyCode.H;
}

public class PlayerControl : MonoBehaviour
{
    public Character CurrentTarget;
    public bool usingGamepad;
}

public class Character : MonoBehaviour
{
}

public class NPC : MonoBehaviour
{
    public string NPCName;
    public bool SimPlayer;
    public Character CurrentAggroTarget;
}

public class SimPlayer : MonoBehaviour
{
}

public class Class
{
    public string ClassName;
}

public class Stats : MonoBehaviour
{
    public Class CharacterClass;
}

public class Quest
{
    public string DBName;
}

public class NPCDialog
{
    public List<string> KeywordToActivate;
    public Quest RequireQuestComplete;
}

public class NPCDialogManager : MonoBehaviour
{
    public NPCDialog[] MyDialogOptions;

    /// <summary>The game's greeting: its hail sound through the player's audio.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenericHail()
    {
        GameData.PlayerAud.PlayOneShot(GameData.Misc.HailSound, GameData.SFXVol * GameData.MasterVol);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParseText(string text)
    {
    }
}

public class TypeText : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

namespace MTAssets.SkinnedMeshCombiner
{
    public class CombinedMeshesManager : MonoBehaviour
    {
        // Filled by the combiner when the meshes are merged; the host sets it as Unity's serializer would.
#pragma warning disable CS0169
        private SkinnedMeshRenderer[] sourceMeshes;
    }
}
