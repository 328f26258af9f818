/*
 * The plug-in's start. BepInEx creates DvergrAlliesPlugin, whose Awake binds the settings, sets up
 * the mod's text, applies every Harmony patch in the assembly and installs the job menu. A postfix
 * on ZNetScene.Awake then gives the game's Dvergr prefabs the mod's tameable and job components, so
 * every Dvergr spawned from them carries both.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using DvergrAllies.Jobs;

namespace DvergrAllies
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class DvergrAlliesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ConfigManager.Init(Config);
            DvergrLocalization.Setup();
            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll();
            JobMenu.Install(gameObject);
            Jotunn.Logger.LogInfo($"[DvergrAllies] {PluginInfo.PLUGIN_NAME} {PluginInfo.PLUGIN_VERSION} loaded.");
        }
    }

    // Once the game's prefabs are up, every Dvergr prefab ("Dverger", "DvergerMage", ...) gets a
    // DvergrTameable and DvergrJobs. One it already carries is not added again.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class DvergrPrefabPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            if (__instance == null || __instance.m_prefabs == null)
            {
                return;
            }
            int added = 0;
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (prefab == null || !prefab.name.StartsWith("Dverger", StringComparison.Ordinal))
                {
                    continue;
                }
                if (prefab.GetComponent<DvergrTameable>() == null)
                {
                    prefab.AddComponent<DvergrTameable>();
                    added++;
                }
                if (prefab.GetComponent<DvergrJobs>() == null)
                {
                    prefab.AddComponent<DvergrJobs>();
                }
            }
            if (added > 0)
            {
                ConfigManager.LogJobs($"{added} Dvergr prefab(s) can now be tamed and take jobs.");
            }
        }
    }
}
