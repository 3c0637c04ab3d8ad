// Stand-in for the game PEAK's own classes that the plugin uses: the local scout, the GUI and its
// windows, the passport model and the player data service. Not the game's code.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public sealed class Character : MonoBehaviour
{
    public static Character localCharacter;
    public bool isBot;
    public CharacterData data;
    public CharacterRefs refs;
}

public sealed class CharacterData : MonoBehaviour
{
    public bool dead, passedOut;
}

public sealed class CharacterRefs
{
    public CharacterAnimations animations;
    public CharacterCustomization customization;
    public PhotonView view;
}

public sealed class CharacterAnimations : MonoBehaviour
{
    /// <summary>The idle stance the scout plays.</summary>
    public int idle { get; private set; }

    public void SetIdle(int index) => idle = index;
}

public sealed class CharacterCustomization : MonoBehaviour
{
    public int maxIdles;
    public CustomizationRefs refs;

    [PunRPC]
    public void SetCharacterIdle_RPC(int idle) => GetComponent<Character>().refs.animations.SetIdle(idle);
}

public sealed class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer[] EyeRenderers;
    public Renderer mouthRenderer;
    public Renderer accessoryRenderer;
    public Renderer[] playerHats;
}

public sealed class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public GameObject emoteWheel;
    public BackpackWheel backpackWheel;
    public MenuWindow pauseMenu;
    public bool windowBlockingInput, windowShowingCursor;

    public static bool InPauseMenu => instance && instance.pauseMenu.isOpen;

    private void Update() => UpdateWindowStatus();

    /// <summary>Follows the open windows; the cursor is locked in play and free while a window shows it.</summary>
    public void UpdateWindowStatus()
    {
        windowBlockingInput = MenuWindow.AllActiveWindows.Any(window => window && window.blocksPlayerInput);
        windowShowingCursor = MenuWindow.AllActiveWindows.Any(window => window && window.showCursorWhileOpen);
        Cursor.lockState = windowShowingCursor ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

public sealed class EmoteWheel : MonoBehaviour
{
    public TextMeshProUGUI selectedEmoteName;
}

public sealed class BackpackWheel : MonoBehaviour { }

public class MenuWindow : MonoBehaviour
{
    public static readonly List<MenuWindow> AllActiveWindows = new();

    public bool isOpen { get; private set; }
    public virtual bool openOnStart => false;
    public virtual bool selectOnOpen => true;
    public virtual bool blocksPlayerInput => true;
    public virtual bool showCursorWhileOpen => true;

    public void Open()
    {
        if (!isOpen) AllActiveWindows.Add(this);
        isOpen = true;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        AllActiveWindows.Remove(this);
        isOpen = false;
        gameObject.SetActive(false);
    }
}

public static class LoadingScreenHandler
{
    public static bool loading { get; set; }
}

public sealed class PassportManager : MonoBehaviour
{
    public static PassportManager instance;
    public PlayerCustomizationDummy dummy;
    public Camera dummyCamera;
}

public sealed class PlayerCustomizationDummy : MonoBehaviour
{
    public Animator anim;
    public CustomizationRefs refs;

    /// <summary>Dresses the model in the player's cosmetics: of its hats, only the chosen one shows.</summary>
    public void UpdateDummy(Player player)
    {
        CharacterCustomizationData look = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(player).customizationData;
        for (int i = 0; i < refs.playerHats.Length; i++) refs.playerHats[i].gameObject.SetActive(i == look.currentHat);
    }
}

public static class GameHandler
{
    internal static readonly List<object> services = new();

    public static T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();
}

public sealed class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> players = new();

    public PersistentPlayerData GetPlayerData(Player player) =>
        players.TryGetValue(player.ActorNumber, out PersistentPlayerData data) ? data : players[player.ActorNumber] = new PersistentPlayerData();
}

public sealed class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new();
}

public sealed class CharacterCustomizationData
{
    public int currentSkin, currentEyes, currentMouth, currentAccessory, currentHat, currentOutfit, currentSash, currentMedal;
}
