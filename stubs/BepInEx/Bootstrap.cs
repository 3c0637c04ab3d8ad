// Stand-in for BepInEx's chainloader: the plugins that are loaded, by GUID.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap;

public sealed class PluginInfo { }

public static class Chainloader
{
    private static GameObject manager;

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    /// <summary>Host: loads a plugin as the chainloader does, as one component of the manager object.</summary>
    public static BaseUnityPlugin Load(Type type)
    {
        if (!manager) manager = new GameObject("BepInEx_Manager");
        PluginInfos[((BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))).GUID] = new PluginInfo();
        return (BaseUnityPlugin)manager.AddComponent(type);
    }
}
