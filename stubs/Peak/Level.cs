// Stand-in for a level of the game PEAK as the plugin finds it: the local scout, the GUI with its
// emote wheel and pause menu, and the passport manager with its dummy rig and camera, which share
// the scout's face pictures. The example and the tests load it.
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zorro.Core.CLI;
using Zorro.UI.Modal;

public static class Level
{
    /// <summary>Unloads what was there and loads a new level with a keyboard, a mouse and a gamepad.</summary>
    public static void Load()
    {
        Object.DestroyAll();
        Scene.loaded = new Scene { handle = Scene.loaded.handle + 1 };
        Time.unscaledTime = Time.frameCount = 0;
        Application.Focus(true);
        Cursor.lockState = CursorLockMode.Locked;
        foreach (InputDevice device in new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current })
            if (device != null) InputSystem.RemoveDevice(device);
        InputSystem.AddDevice<Keyboard>();
        InputSystem.AddDevice<Mouse>().position.value = Mouse.current.position.next = new Vector2(960, 540);
        InputSystem.AddDevice<Gamepad>();
        MenuWindow.AllActiveWindows.Clear();
        Chainloader.PluginInfos.Clear();
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.OfflineMode = LoadingScreenHandler.loading = DebugUIHandler.IsOpen = Modal.IsOpen = false;
        GameHandler.services.Clear();
        GameHandler.services.Add(new PersistentPlayerDataService());
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();

        var gui = new GameObject("GUIManager");
        GUIManager.instance = gui.AddComponent<GUIManager>();
        GUIManager.instance.emoteWheel = Child(gui.transform, "EmoteWheel", false);
        var emoteName = Child(GUIManager.instance.emoteWheel.transform, "Selected emote", true).AddComponent<TextMeshProUGUI>();
        emoteName.font = new TMP_FontAsset { name = "Scout UI SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        GUIManager.instance.emoteWheel.AddComponent<EmoteWheel>().selectedEmoteName = emoteName;
        GUIManager.instance.backpackWheel = Child(gui.transform, "BackpackWheel", false).AddComponent<BackpackWheel>();
        GUIManager.instance.pauseMenu = Child(gui.transform, "PauseMenu", false).AddComponent<MenuWindow>();

        Texture[] face = { Picture("Eyes"), Picture("Mouth"), Picture("Accessory") };
        var scoutObject = new GameObject("Scout");
        PhotonView view = scoutObject.AddComponent<PhotonView>();
        view.ViewID = 1001;
        view.Owner = PhotonNetwork.LocalPlayer;
        Character scout = Character.localCharacter = scoutObject.AddComponent<Character>();
        scout.data = scoutObject.AddComponent<CharacterData>();
        scout.refs = new CharacterRefs { view = view, animations = scoutObject.AddComponent<CharacterAnimations>(), customization = scoutObject.AddComponent<CharacterCustomization>() };
        scout.refs.customization.maxIdles = 8;
        scout.refs.customization.refs = Rig(scoutObject.transform, "Scout/Face", face);
        var blush = new MaterialPropertyBlock();
        blush.SetColor("_Tint", new Color(1, .6f, .6f));
        scout.refs.customization.refs.mouthRenderer.SetPropertyBlock(blush, 0);

        var passportObject = new GameObject("PassportManager");
        PassportManager passport = PassportManager.instance = passportObject.AddComponent<PassportManager>();
        var dummyObject = new GameObject("Passport Dummy");
        dummyObject.transform.position = new Vector3(0, -100, 0);
        passport.dummy = dummyObject.AddComponent<PlayerCustomizationDummy>();
        passport.dummy.refs = Rig(dummyObject.transform, "Passport/Face", face);
        passport.dummy.anim = passport.dummy.refs.gameObject.AddComponent<Animator>();
        passport.dummy.anim.parameters = new[] { new AnimatorControllerParameter { name = "Idle", type = AnimatorControllerParameterType.Float } };
        GameObject lens = Child(passportObject.transform, "Passport Camera", true);
        lens.transform.position = new Vector3(0, -99, 3);
        lens.transform.rotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
        passport.dummyCamera = lens.AddComponent<Camera>();
    }

    private static GameObject Child(Transform parent, string name, bool active)
    {
        var child = new GameObject(name);
        child.SetActive(active);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static Texture Picture(string name) => new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };

    /// <summary>A scout model: a body 1.8 units tall, two eyes, a mouth, an accessory and two hats.</summary>
    private static CustomizationRefs Rig(Transform parent, string faceShader, Texture[] face)
    {
        CustomizationRefs refs = Child(parent, "Rig", true).AddComponent<CustomizationRefs>();
        refs.mainRenderer = Part<SkinnedMeshRenderer>(refs.transform, "Body", "Scout/Body", null);
        refs.mainRenderer.sharedMesh = new Mesh { vertices = new Vector3[8] };
        for (int corner = 0; corner < 8; corner++)
            refs.mainRenderer.sharedMesh.vertices[corner] = new Vector3((corner & 1) * .8f - .4f, (corner & 2) * .9f, (corner & 4) * .125f - .25f);
        refs.EyeRenderers = new[] { Part<Renderer>(refs.transform, "Eye L", faceShader, face[0]), Part<Renderer>(refs.transform, "Eye R", faceShader, face[0]) };
        refs.mouthRenderer = Part<Renderer>(refs.transform, "Mouth", faceShader, face[1]);
        refs.accessoryRenderer = Part<Renderer>(refs.transform, "Accessory", faceShader, face[2]);
        refs.playerHats = new[] { Part<Renderer>(refs.transform, "Hat 0", "Scout/Body", null), Part<Renderer>(refs.transform, "Hat 1", "Scout/Body", null) };
        return refs;
    }

    private static T Part<T>(Transform rig, string name, string shader, Texture picture) where T : Renderer
    {
        T part = Child(rig, name, true).AddComponent<T>();
        var material = new Material(Shader.Find(shader)) { name = name };
        if (picture) material.SetTexture("_MainTex", picture);
        part.sharedMaterials = new[] { material };
        return part;
    }
}
