/*
 * Makes a portrait's face layers match the live scout's. For each eye renderer paired by index,
 * and for the mouth and the accessory, the portrait renderer's first material is checked against
 * the scout renderer's material. When both use the same _MainTex, slot 0 is replaced with a copy
 * of the scout material and the scout's property blocks are copied over. Returns a comma-separated
 * summary of each layer's outcome, shader and texture, ending in a period.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ScoutExpressions;

internal static class PortraitFaceMaterials
{
    internal static string Apply(CustomizationRefs face, CustomizationRefs live, HashSet<Material> owned)
    {
        List<string> details = new();
        MaterialPropertyBlock block = new();
        HashSet<Renderer> visited = new();

        void ApplyLayer(Renderer target, Renderer source, string label)
        {
            // visited stops a renderer listed in more than one slot from being processed twice.
            if (!target || !visited.Add(target)) return;
            Material[] materials = target.sharedMaterials;
            if (materials.Length == 0 || !materials[0])
                return;
            Material passport = materials[0];
            Texture layerTexture = passport.HasProperty("_MainTex") ? passport.GetTexture("_MainTex") : null;
            Material scoutMaterial = source ? source.sharedMaterial : null;
            bool swapped = layerTexture && scoutMaterial && scoutMaterial.shader && scoutMaterial.shader.isSupported &&
                scoutMaterial.HasProperty("_MainTex") && scoutMaterial.GetTexture("_MainTex") == layerTexture;
            if (swapped)
            {
                // The copy goes into the caller's owned set. The array is assigned back because
                // sharedMaterials returns a separate array.
                materials[0] = new Material(scoutMaterial);
                owned.Add(materials[0]);
                target.sharedMaterials = materials;
                // Both the renderer-wide block and the material-0 block are copied. An empty block
                // is passed as null, which clears any block already on the target.
                source.GetPropertyBlock(block);
                target.SetPropertyBlock(block.isEmpty ? null : block);
                source.GetPropertyBlock(block, 0);
                target.SetPropertyBlock(block.isEmpty ? null : block, 0);
            }

            Material active = materials[0];
            details.Add(label + "=" + (swapped ? "scout" : "passport") + "/" + active.shader.name + "/" + (layerTexture ? layerTexture.name : "no map"));
        }

        Renderer[] passportEyes = face.EyeRenderers;
        for (int i = 0; passportEyes != null && i < passportEyes.Length; i++)
        {
            Renderer[] scoutEyes = live ? live.EyeRenderers : null;
            ApplyLayer(passportEyes[i], scoutEyes != null && i < scoutEyes.Length ? scoutEyes[i] : null, "eye");
        }
        ApplyLayer(face.mouthRenderer, live ? live.mouthRenderer : null, "mouth");
        ApplyLayer(face.accessoryRenderer, live ? live.accessoryRenderer : null, "accessory");
        return string.Join(", ", details) + ".";
    }
}
