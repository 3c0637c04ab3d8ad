/*
 * Builds a portrait texture for each of the local character's stances, one per wheel slot. To do
 * this it clones the passport preview rig into an isolated studio, poses the clone's animator for
 * each slot, renders it offscreen twice, and passes the composed pixels to the wheel.
 * NativePortraits.Tick is called with the hovered slot. It throttles its own work and captures at
 * most one slot per call. It closes the studio when every slot is captured, when an attempt fails,
 * or when the character or scene changes. A change in appearance discards all tiles so they are
 * captured again. PassportStudio tracks the Unity objects and materials it creates and destroys
 * them in Dispose, which also runs when its constructor fails partway.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ScoutExpressions;

/// <summary>Owns the lazy, guarded native capture lifecycle for the actual wheel.</summary>
internal sealed class NativePortraits : IDisposable
{
    /// <summary>
    /// Receives each finished tile through SetPortrait, and has every captured slot cleared on
    /// Dispose.
    /// </summary>
    private readonly WheelRenderer wheel;
    private readonly ManualLogSource log;
    /// <summary>
    /// Holds one captured texture per wheel slot, with eight slots in all; a slot stays null until
    /// its capture succeeds.
    /// </summary>
    private readonly Texture2D?[] tiles = new Texture2D?[8];
    /// <summary>
    /// Marks slots already tried with the current studio, so a slot that fails is not retried on
    /// every tick. It is cleared only when a new studio is built.
    /// </summary>
    private readonly bool[] attempted = new bool[8];
    /// <summary>
    /// Holds the fingerprints of accepted tiles; a new capture with a matching fingerprint is
    /// rejected as a copy of another stance.
    /// </summary>
    private readonly HashSet<ulong> fingerprints = new();
    private PassportStudio? studio;
    private Character? owner;
    /// <summary>
    /// Stores the scene handle of the owner at the time the studio was built; if the handle
    /// changes, Tick closes the studio.
    /// </summary>
    private int scene;
    /// <summary>
    /// Counts the tiles captured so far; capturing is finished when it equals the stance count.
    /// </summary>
    private int ready;
    /// <summary>
    /// Stores the appearance key that the current tiles were captured for.
    /// </summary>
    private string?  look;
    /// <summary>
    /// Stores the last pending reason that was logged, so the same reason is not logged twice in a
    /// row.
    /// </summary>
    private string?  lastIssue;
    /// <summary>
    /// Earliest unscaled time at which Tick does any work while no studio is open.
    /// </summary>
    private float  pollAt;
    /// <summary>
    /// Earliest time at which Tick may build a studio or capture a slot.
    /// </summary>
    private float  retryAt;

    internal NativePortraits(WheelRenderer wheel, ManualLogSource log)
    {
        this.wheel = wheel;
        this.log = log;
    }

    /// <summary>
    /// Clears the poll throttle, so the next Tick runs at once instead of waiting up to two
    /// seconds.
    /// </summary>
    internal void Wake()
    {
        pollAt = 0f;
    }

    /// <summary>
    /// hovered is the wheel slot under the pointer, or a negative value when there is none.
    /// </summary>
    internal void Tick(int hovered)
    {
        float now = Time.unscaledTime;
        // While a studio is open every call proceeds; otherwise a call is skipped until the
        // two-second poll time passes. Unscaled time keeps this working when the game's time scale
        // is zero.
        if (studio == null && now < pollAt)
        {
            return;
        }

        pollAt = now + 2f;
        try
        {
            Character character = Character.localCharacter;
            if (LoadingScreenHandler.loading || !Stances.Ready(character) ||
                PhotonNetwork.LocalPlayer == null)
            {
                // Closes only the studio while the character is not ready; tiles already captured
                // stay on the wheel.
                CloseStudio();
                return;
            }

            int count = Stances.Count(character);
            // The key joins the stance count with each cosmetic id. If a hat or the stance count
            // changes, the key changes and every tile is dropped.
            string? appearance = Appearance(count);
            if (appearance != look)
            {
                Dispose();
                // Dispose resets look to null, so the new key must be stored after it.
                look = appearance;
            }

            // Returns with nothing to do when there is no player data, no stances, or all tiles
            // are captured. This return comes before the retry check.
            if (appearance == null || count == 0 || ready == count)
            {
                return;
            }

            // A studio built for another character object or another scene refers to stale
            // objects, so it is closed here and rebuilt below.
            if (studio != null && (owner != character ||
                                   scene != character.gameObject.scene.handle))
            {
                CloseStudio();
            }

            if (now < retryAt)
            {
                return;
            }

            if (studio == null)
            {
                PassportManager? passport = PassportManager.instance;
                if (passport == null || passport.dummy == null)
                {
                    // Falls back to searching every loaded PassportManager, including inactive
                    // ones, when the singleton is missing or has no dummy.
                    foreach (PassportManager candidate in Resources.FindObjectsOfTypeAll<PassportManager>())
                    {
                        if (candidate != null && candidate.dummy != null)
                        {
                            passport = candidate;
                            break;
                        }
                    }
                }

                if (passport == null || passport.dummy == null)
                {
                    RecordIssue("Waiting for PEAK's passport model.");
                    // Retries every six seconds until a passport with a dummy exists.
                    retryAt = now + 6f;
                    return;
                }

                studio = new PassportStudio(passport, character.refs.customization.refs);
                log.LogInfo($"Portrait face materials: {studio.FaceMaterials}");
                owner = character;
                scene = character.gameObject.scene.handle;
                // A fresh studio clears the attempted marks, so slots that failed with an earlier
                // studio are tried again.
                Array.Clear(attempted, 0, attempted.Length);
            }

            // Captures only one slot per tick, which spreads the rendering cost over several
            // calls.
            int slot = NextSlot(hovered, count);
            if (slot >= 0)
            {
                // Marks the slot before the capture runs, so a slot that throws is skipped until
                // the next studio is built.
                attempted[slot] = true;
                try
                {
                    Capture(slot);
                }
                catch (Exception captureError)
                {
                    RecordIssue($"Slot {slot}. {captureError.GetType().Name}: {captureError.Message}");
                }
            }

            if (ready == count)
            {
                CloseStudio();
                lastIssue = null;
                log.LogInfo($"Native portraits ready. Captured {count} local scout stances.");
            }
            else if (NextSlot(-1, count) < 0)
            {
                CloseStudio();
                retryAt = now + 30f;
            }
        }
        catch (Exception error)
        {
            CloseStudio();
            RecordIssue($"{error.GetType().Name}: {error.Message}");
            retryAt = now + 30f;
            // Also pushes pollAt forward, because with the studio closed the poll check applies
            // and would otherwise allow a call within two seconds.
            pollAt = retryAt;
        }
    }

    /// <summary>
    /// Returns the hovered slot when it is in range, not yet captured and not yet tried. Otherwise
    /// it returns the lowest such slot, or -1 when there is none. For example, with count 4, slot 0
    /// captured and hovered 2, it returns 2; with hovered 0, it returns 1.
    /// </summary>
    private int NextSlot(int hovered, int count)
    {
        if (hovered >= 0 && hovered < count && tiles[hovered] == null && !attempted[hovered])
        {
            return hovered;
        }

        for (int slot = 0; slot < count; slot++)
        {
            if (tiles[slot] == null && !attempted[slot])
            {
                return slot;
            }
        }

        return -1;
    }

    private void Capture(int slot)
    {
        Color32[] pixels = studio!.Capture(slot, out ulong fingerprint);
        // A duplicate throws before any texture is created, so the slot stays empty and is marked
        // as tried.
        if (fingerprints.Contains(fingerprint))
        {
            throw new InvalidOperationException("Captured the same image as another stance.");
        }

        var tile = new Texture2D(PortraitTile.IconSize, PortraitTile.IconSize, TextureFormat.RGBA32, false);
        try
        {
            tile.wrapMode = TextureWrapMode.Clamp;
            tile.filterMode = FilterMode.Bilinear;
            tile.SetPixels32(pixels);
            // makeNoLongerReadable frees the CPU copy of the pixels, so the tile cannot be read
            // back later.
            tile.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            wheel.SetPortrait(slot, tile);
        }
        catch
        {
            // Destroys the tile if the upload or the wheel handoff fails. tiles, fingerprints and
            // ready are updated only after success.
            UnityEngine.Object.Destroy(tile);
            throw;
        }

        tiles[slot] = tile;
        fingerprints.Add(fingerprint);
        ready++;
    }

    /// <summary>
    /// Returns null when the player data service or the local player's data is missing, which makes
    /// Tick wait without capturing.
    /// </summary>
    private static string? Appearance(int count)
    {
        CharacterCustomizationData? data =
            GameHandler.GetService<PersistentPlayerDataService>()?.GetPlayerData(PhotonNetwork.LocalPlayer)?.customizationData;
        return data == null
            ? null
            : $"{count}/{data.currentSkin}/{data.currentEyes}/{data.currentMouth}/" +
              $"{data.currentAccessory}/{data.currentHat}/{data.currentOutfit}/{data.currentSash}/{data.currentMedal}";
    }

    /// <summary>
    /// Logs a reason only when it differs from the previous one, but always records it.
    /// </summary>
    private void RecordIssue(string reason)
    {
        if (lastIssue != reason)
        {
            log.LogInfo($"Native portrait pending. {reason}");
        }

        lastIssue = reason;
    }

    /// <summary>
    /// Frees only the studio and its render objects; captured tiles are kept.
    /// </summary>
    private void CloseStudio()
    {
        studio?.Dispose();
        studio = null;
        owner = null;
    }

    /// <summary>
    /// Tick also calls this to reset after an appearance change. Each captured portrait is removed
    /// from the wheel before its texture is destroyed, and the timers are zeroed so the next Tick
    /// runs at once.
    /// </summary>
    public void Dispose()
    {
        CloseStudio();
        for (int slot = 0; slot < tiles.Length; slot++)
        {
            if (tiles[slot] != null)
            {
                wheel.SetPortrait(slot, null);
                UnityEngine.Object.Destroy(tiles[slot]);
                tiles[slot] = null;
            }
        }

        fingerprints.Clear();
        ready = 0;
        look = lastIssue = null;
        retryAt = pollAt = 0f;
    }
}

/// <summary>
/// Transient culling-isolated clone of PEAK's passport scout, including PEAK's
/// actual head/body/hair/hat/cape renderers and Animator Override/stance layer.
/// </summary>
internal sealed class PassportStudio : IDisposable
{
    /// <summary>
    /// Sets the width and height of the square render target; both pixel buffers hold Size × Size
    /// entries.
    /// </summary>
    private const int Size = 512;
    /// <summary>
    /// Hash of the animator float parameter that selects the stance; Capture writes the slot index
    /// into it.
    /// </summary>
    private static readonly int Idle = Animator.StringToHash("Idle");
    private readonly GameObject stage;
    private readonly PlayerCustomizationDummy dummy;
    private readonly Camera camera;
    private readonly RenderTexture target;
    private readonly Texture2D readback;
    /// <summary>
    /// Horizontal direction in which the camera looks at the clone.
    /// </summary>
    private readonly Vector3 lookDirection;
    private readonly Mesh bakedBody;
    /// <summary>
    /// Black-background and white-background renders, reused on every capture and combined by
    /// PortraitTile.Compose.
    /// </summary>
    private readonly Color32[] dark = new Color32[Size * Size];
    private readonly Color32[] lightPixels = new Color32[Size * Size];
    /// <summary>
    /// Holds the material copies this studio owns; Dispose destroys them.
    /// </summary>
    private readonly HashSet<Material> ownedMaterials = new();

    internal PassportStudio(PassportManager passport, CustomizationRefs liveFace)
    {
        PlayerCustomizationDummy source = passport.dummy;
        if (source == null || source.anim == null || source.refs == null || source.refs.mainRenderer == null)
        {
            throw new InvalidOperationException("The passport preview rig is incomplete.");
        }

        // Clone PEAK's full dummy root so SkinnedMeshRenderer.rootBone resolves.
        Transform? sourceRoot = source.transform;
        // Climbs the parents until it reaches a transform that contains the animator, the refs and
        // the main renderer; it becomes null if no such transform exists.
        while (sourceRoot != null && (!source.anim.transform.IsChildOf(sourceRoot) ||
                                      !source.refs.transform.IsChildOf(sourceRoot) ||
                                      !source.refs.mainRenderer.transform.IsChildOf(sourceRoot)))
        {
            sourceRoot = sourceRoot.parent;
        }

        // Rejects any root that has a PhotonView or a PassportManager beneath it, so the clone
        // carries neither a networked view nor a manager.
        if (sourceRoot == null || sourceRoot.GetComponentInChildren<PhotonView>(true) != null ||
            sourceRoot.GetComponentInChildren<PassportManager>(true) != null)
        {
            throw new InvalidOperationException("Could not isolate a visual-only passport rig.");
        }

        // Expresses the direction in the source root's local frame. The clone is placed with
        // identity rotation under a stage with default rotation, so that frame becomes world space
        // for the capture.
        Vector3 headDirection = passport.dummyCamera != null
            ? Quaternion.Inverse(sourceRoot.rotation) * passport.dummyCamera.transform.forward
            : Quaternion.Inverse(sourceRoot.rotation) * -source.anim.transform.forward;
        lookDirection = Vector3.ProjectOnPlane(headDirection, Vector3.up).normalized;
        // A direction that is vertical or zero normalizes to the zero vector; since the result has
        // length 1 or 0, a threshold of 0.5 separates the two cases.
        if (lookDirection.sqrMagnitude < 0.5f)
        {
            lookDirection = Vector3.back;
        }

        stage = new GameObject("Scout Expressions • Portrait studio");
        // The stage is inactive, so the clone instantiated beneath it stays inactive in the
        // hierarchy until the stage is enabled.
        stage.SetActive(false);
        Vector3 cameraRight = passport.dummyCamera != null
            ? passport.dummyCamera.transform.right
            : sourceRoot.right;
        // Offsets the stage 16 units to the right of the source so the clone does not overlap the
        // original.
        stage.transform.position = sourceRoot.position + cameraRight.normalized * 16f;

        try
        {
            GameObject clone = UnityEngine.Object.Instantiate(sourceRoot.gameObject, stage.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // The stage has unit scale, so the clone takes the source's world scale to keep its
            // rendered size.
            clone.transform.localScale = sourceRoot.lossyScale;
            // The template must bypass PEAK's root wake-up gate; every runtime
            // object below is activated explicitly after inventory creation.
            clone.SetActive(true);

            dummy = clone.GetComponentInChildren<PlayerCustomizationDummy>(true);
            if (dummy == null || dummy.anim == null || dummy.refs == null || !dummy.anim.transform.IsChildOf(clone.transform))
            {
                throw new InvalidOperationException("The cloned passport has no local animator.");
            }
            ValidateReferences(dummy.refs, clone.transform);

            // Drop every LinkedPlayer, audio, interior, door and peer input loop.
            foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
            {
                // Disables every behaviour except the animator, the dummy and its refs.
                if (!ReferenceEquals(behaviour, dummy.anim) && !ReferenceEquals(behaviour, dummy) &&
                    !ReferenceEquals(behaviour, dummy.refs))
                {
                    behaviour.enabled = false;
                }
            }

            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (Rigidbody rigidbody in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }

            // Builds a bit mask of every layer that holds a clone renderer. For example, renderers
            // on layers 3 and 9 give 0x208.
            int renderLayers = 0;
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                renderLayers |= 1 << renderer.gameObject.layer;
            }

            SkinnedMeshRenderer body = dummy.refs.mainRenderer;
            // Some inactive templates use inactive/disabled renderers. Capture
            // the dummy's real graph so even intentionally hidden cosmetics work.
            for (Transform t = body.transform; t != stage.transform; t = t.parent)
            {
                t.gameObject.SetActive(true);
            }

            body.enabled = true;
            body.forceRenderingOff = false;
            // A ShadowsOnly body would draw nothing into the color target, so it is switched to
            // On.
            if (body.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            {
                body.shadowCastingMode = ShadowCastingMode.On;
            }

            foreach (SkinnedMeshRenderer skinned in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Makes skinned meshes recompute their bounds each update, so stale bounds do not
                // get them culled in the new pose.
                skinned.updateWhenOffscreen = true;
            }

            for (Transform t = dummy.anim.transform; t != stage.transform; t = t.parent)
            {
                t.gameObject.SetActive(true);
            }

            dummy.anim.enabled = true;
            // AlwaysAnimate lets manual animator updates pose the clone while no camera is
            // rendering it. fireEvents off keeps animation events from invoking scripts.
            dummy.anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            dummy.anim.applyRootMotion = false;
            dummy.anim.fireEvents = false;
            stage.SetActive(true);
            // Capture selects the stance through this parameter, so a rig without it cannot
            // produce distinct portraits.
            if (!Array.Exists(dummy.anim.parameters, p => p.nameHash == Idle && p.type == AnimatorControllerParameterType.Float))
            {
                throw new InvalidOperationException("Passport animator has no Idle float.");
            }

            ApplyLocalLook(clone);
            // Replaces the face materials using the live character's refs; the returned text is
            // logged by NativePortraits.
            FaceMaterials = PortraitFaceMaterials.Apply(dummy.refs, liveFace, ownedMaterials);
            // Enabled renderers plus a directly disabled GameObject remain a
            // no-draw state under Unity's hierarchy rule. Put the stage back
            // before the offscreen camera allocates or invokes the pipeline.
            stage.SetActive(false);

            var cameraObject = new GameObject("Portrait camera");
            cameraObject.transform.SetParent(stage.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            // A disabled camera renders only when ReadFrame asks it to.
            camera.enabled = false;
            camera.orthographic = true;
            camera.aspect = 1f;
            camera.nearClipPlane = 0.01f;
            Camera? sourceCamera = passport.dummyCamera;
            // The passport body can live on a cloneable game layer while PEAK
            // only shows its scout on a render-only LinkedPlayer layer. Capture
            // that proven body layer without adopting the player's other props.
            camera.cullingMask = sourceCamera != null &&
                                 (sourceCamera.cullingMask & (1 << body.gameObject.layer)) != 0
                ? (sourceCamera.cullingMask & renderLayers)
                : renderLayers;
            // Adds URP camera data and, when possible, uses the same renderer as the passport
            // camera.
            MatchPassportRenderer(sourceCamera);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.useOcclusionCulling = false;
            camera.transform.rotation = Quaternion.LookRotation(lookDirection, Vector3.up);

            // Built-in/URP/HDRP all honor an outboard-owned light with the
            // capture mask. Local only; no global environment state is touched.
            var lightObject = new GameObject("Portrait light");
            lightObject.transform.SetParent(camera.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.intensity = 0.8f;
            light.range = 12f;
            light.cullingMask = camera.cullingMask;
            light.shadows = LightShadows.None;
            // Positions the point light to the upper left, slightly in front of the camera, with
            // its culling mask limited to the capture layers.
            lightObject.transform.localPosition = new Vector3(-1f, 1.4f, 0.8f);

            // Creates an ARGB32 color target with a 24-bit depth buffer at the capture size.
            target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            if (!target.Create())
            {
                throw new InvalidOperationException("Could not allocate camera target.");
            }

            camera.targetTexture = target;
            readback = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            bakedBody = new Mesh();
        }
        catch
        {
            // Releases whatever was built so far. Dispose checks each field with Unity's object
            // truth test, so fields still unassigned are skipped.
            Dispose();
            throw;
        }
    }

    internal string FaceMaterials { get; }

    /// <summary>
    /// Returns at once unless URP is the active pipeline. If the passport camera's renderer is
    /// found among the asset's renderers, it selects that index; otherwise the default renderer
    /// stays.
    /// </summary>
    private void MatchPassportRenderer(Camera? source)
    {
        if (GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset asset)
        {
            return;
        }

        var additional = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        additional.renderPostProcessing = false;
        additional.requiresDepthTexture = true;
        additional.requiresColorTexture = true;

        if (source == null ||
            !source.TryGetComponent(out UniversalAdditionalCameraData sourceData))
        {
            return;
        }

        // Scriptable renderers are runtime assets, whose object identity is
        // not preserved by the pipeline asset's array property accessor.
        ScriptableRenderer? sourceRenderer = sourceData.scriptableRenderer;
        ReadOnlySpan<ScriptableRenderer> renderers = asset.renderers;
        for (int index = 0; sourceRenderer != null && index < renderers.Length; index++)
        {
            if (ReferenceEquals(renderers[index], sourceRenderer))
            {
                additional.SetRenderer(index);
                return;
            }
        }
    }

    /// <summary>
    /// Reads every public field of CustomizationRefs except customization. Each component or
    /// GameObject found, alone or in an array, must lie under the clone root; null, destroyed and
    /// non-object values are ignored.
    /// </summary>
    private static void ValidateReferences(CustomizationRefs refs, Transform root)
    {
        void RequireLocal(object? value)
        {
            // Destroyed Unity objects compare equal to null, so they map to a null transform and
            // pass the check.
            Transform? transform = value switch
            {
                Component component when component != null && component.transform != null => component.transform,
                GameObject gameObject when gameObject != null => gameObject.transform,
                _ => null
            };
            if (transform != null && !transform.IsChildOf(root))
            {
                // Cloning a player's InteriorRoom can retain portal components.
                // A scout customization must only reference its own graph.
                throw new InvalidOperationException("A passport cosmetic references an external object.");
            }
        }

        if (refs == null || refs.transform == null || !refs.transform.IsChildOf(root))
        {
            throw new InvalidOperationException("External customization rig.");
        }

        // This is deliberately script-level rather than guessing one root that
        // could already contain a portal. Null singles and absent optional
        // arrays are normal; every assigned cosmetic must belong to this clone.
        foreach (FieldInfo field in typeof(CustomizationRefs).GetFields())
        {
            if (field.Name == "customization")
            {
                continue;
            }

            object? value = field.GetValue(refs);
            if (value is Array values)
            {
                foreach (object? item in values)
                {
                    RequireLocal(item);
                }
            }
            else
            {
                RequireLocal(value);
            }
        }
    }

    /// <summary>
    /// Gives every renderer its own copies of its shared materials first, then lets the dummy apply
    /// the local player's look. Afterwards it claims any new instance materials the dummy created,
    /// so Dispose frees them too.
    /// </summary>
    private void ApplyLocalLook(GameObject clone)
    {
        Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
        // Snapshots every material loaded before the copies are made, so materials created later
        // can be told apart from existing ones.
        var preexisting = new HashSet<Material>(Resources.FindObjectsOfTypeAll<Material>());

        foreach (Renderer renderer in renderers)
        {
            // Renderer.material clones outside DontDestroyOnLoad. Pre-clone the
            // dummy's own slots; the dummy uses scout mats for head/body/hat.
            Material[] shared = renderer.sharedMaterials;
            for (int slot = 0; slot < shared.Length; slot++)
            {
                if (shared[slot] != null)
                {
                    shared[slot] = new Material(shared[slot]);
                    ownedMaterials.Add(shared[slot]);
                }
            }

            renderer.materials = shared;
        }

        try
        {
            dummy.UpdateDummy(PhotonNetwork.LocalPlayer);
        }
        finally
        {
            // Runs even if UpdateDummy throws, so materials created before the failure are still
            // owned and freed.
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null && !preexisting.Contains(material) &&
                        material.name.EndsWith(" (Instance)", StringComparison.Ordinal))
                    {
                        ownedMaterials.Add(material);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebind resets the animator so the previous slot's pose does not carry over. Sixteen steps of
    /// 1/30 s advance it about 0.53 s into the stance. The clone is then framed, rendered on black
    /// and on white, and composed; the stage is active only during the call.
    /// </summary>
    internal Color32[] Capture(int slot, out ulong fingerprint)
    {
        stage.SetActive(true);
        RenderTexture? previous = RenderTexture.active;
        try
        {
            Animator animator = dummy.anim;
            animator.Rebind();
            // The slot index becomes the float value; for example, slot 2 sets Idle to 2.0.
            animator.SetFloat(Idle, slot);
            animator.speed = 1f;
            for (int frame = 0; frame < 16; frame++)
            {
                animator.Update(1f / 30f);
            }

            FrameScout();
            ReadFrame(Color.black, dark);
            ReadFrame(Color.white, lightPixels);
            try
            {
                return PortraitTile.Compose(dark, lightPixels, slot, out fingerprint);
            }
            catch (InvalidOperationException error)
            {
                SkinnedMeshRenderer body = dummy.refs.mainRenderer!;
                var diagnostics = $"Body {body.name}, layer {body.gameObject.layer}, " +
                                  $"active {body.gameObject.activeInHierarchy}, enabled {body.enabled}, " +
                                  $"camera mask 0x{camera.cullingMask:X8}, " +
                                  $"ortho {camera.orthographicSize:F3}, " +
                                  $"pipeline {GraphicsSettings.currentRenderPipeline?.name ?? "built-in"}.";
                // Appends the body, layer, mask and pipeline state to the message and keeps the
                // original error as the inner exception.
                throw new InvalidOperationException(error.Message + " " + diagnostics, error);
            }
        }
        finally
        {
            RenderTexture.active = previous;
            stage.SetActive(false);
        }
    }

    /// <summary>
    /// Renders into target through a URP single-camera request, another scriptable pipeline's
    /// standard request, or the built-in Camera.Render. ReadPixels then copies the active target,
    /// and the Color32 raw data of the Size × Size readback fills destination.
    /// </summary>
    private void ReadFrame(Color background, Color32[] destination)
    {
        camera.backgroundColor = background;

        // Submit to the exact pipeline PEAK instantiated: URP's RenderGraph and
        // resource lifetime rules are version-specific. The collector's sync
        // subscription drains the submission before this native call returns.
        if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset)
        {
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
            RenderPipeline.SubmitRenderRequest(camera, request);
        }
        else if (GraphicsSettings.currentRenderPipeline)
        {
            var request = new RenderPipeline.StandardRequest { destination = target };
            if (!RenderPipeline.SupportsRenderRequest(camera, request))
            {
                throw new InvalidOperationException("Active pipeline does not support offscreen portraits.");
            }

            RenderPipeline.SubmitRenderRequest(camera, request);
        }
        else
        {
            camera.Render();
        }

        RenderTexture.active = target;
        readback.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
        readback.GetRawTextureData<Color32>().CopyTo(destination);
    }

    /// <summary>
    /// Bakes the skinned body in its current pose and moves the eight corners of its local bounds
    /// into world space to build an axis-aligned box. Visible hats are added to the box. The
    /// orthographic size becomes the larger of the half-height and the horizontal half-width across
    /// the camera, plus 12 percent; for example, a half-height of 0.9 and a radius of 0.4 give
    /// 1.008.
    /// </summary>
    private void FrameScout()
    {
        SkinnedMeshRenderer body = dummy.refs.mainRenderer;
        body.BakeMesh(bakedBody);
        bakedBody.RecalculateBounds();
        Bounds localBounds = bakedBody.bounds;
        var bounds = new Bounds(
            body.transform.TransformPoint(localBounds.center), Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
        {
            var point = new Vector3((corner & 1) == 0 ? localBounds.min.x : localBounds.max.x,
                                    (corner & 2) == 0 ? localBounds.min.y : localBounds.max.y,
                                    (corner & 4) == 0 ? localBounds.min.z : localBounds.max.z);
            bounds.Encapsulate(body.transform.TransformPoint(point));
        }

        foreach (Renderer renderer in dummy.refs.playerHats)
        {
            // Hide likewise hides the underlying body mesh. Visible PEAK hats
            // may lie outside a static mesh's practical bounding interval.
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        Vector3 extents = bounds.extents;
        // lookDirection is horizontal, so the camera's right vector lies in the horizontal plane.
        // This sums the box's x and z half-extents projected onto it.
        var radius = Mathf.Abs(camera.transform.right.x) * extents.x +
                     Mathf.Abs(camera.transform.right.z) * extents.z;
        var extent = Mathf.Max(extents.y, radius) * 1.12f;
        // The negated comparison also rejects NaN, which would fail extent > 0.005.
        if (!(extent > 0.005f) || extent >= 100f)
        {
            throw new InvalidOperationException("Unexpected scout mesh bounds.");
        }

        camera.orthographicSize = extent;
        // Places the camera at least 2 units back, or twice the half-diagonal if that is larger.
        // For a half-diagonal of 1.0, the distance is 2 and the far plane 4.
        var distance = Mathf.Max(extents.magnitude * 2f, 2f);
        camera.transform.position = bounds.center - lookDirection * distance;
        camera.farClipPlane = distance + extents.magnitude + 1f;
    }

    /// <summary>
    /// Destroys the stage with its clone, camera and light, releases the target, and destroys the
    /// readback, the mesh and the owned materials. Unity's object truth test skips anything null or
    /// already destroyed.
    /// </summary>
    public void Dispose()
    {
        if (stage)
        {
            stage.SetActive(false);
            UnityEngine.Object.Destroy(stage);
        }

        if (target)
        {
            if (camera)
            {
                camera.targetTexture = null;
            }

            target.Release();
            UnityEngine.Object.Destroy(target);
        }

        if (readback)
        {
            UnityEngine.Object.Destroy(readback);
        }

        if (bakedBody)
        {
            UnityEngine.Object.Destroy(bakedBody);
        }

        foreach (Material material in ownedMaterials)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }
}
