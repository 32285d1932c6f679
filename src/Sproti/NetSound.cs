/*
 * Spawns a sound effect prefab by name at a position and applies volume and pitch through its
 * ZSFX. A local sound may fall back to the Jotunn prefab cache and is created without network
 * initialization. Camera shakers are stripped, and a missing prefab logs one warning per name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sproti;

internal static class NetSound {
    public const string Pop = "sfx_pickable_pick";

    public const float PopPitch = 2;

    private static readonly HashSet<string> s_missing = new HashSet<string>();

    public static void Play(string prefab, Vector3 position, bool local = false, float volume = 1, float pitch = 1) {
        GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (!source && local) {
            // Not registered in ZNetScene: fall back to the Jotunn cache.
            source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(prefab);
        }

        if (!source) {
            if (s_missing.Add(prefab)) {
                Sproti.Log.LogWarning($"sound {prefab} not found");
            }
            return;
        }

        // A local sound is instantiated without network initialization.
        ZNetView.m_forceDisableInit = local;
        try {
            GameObject sound = Object.Instantiate(source, position, Quaternion.identity);

            foreach (var shaker in sound.GetComponentsInChildren<CamShaker>()) {
                Object.DestroyImmediate(shaker);
            }

            if (sound.GetComponent<ZSFX>() is ZSFX zsfx) {
                zsfx.SetVolumeModifier(volume);
                zsfx.SetPitchModifier(pitch);
            }
        } finally {
            ZNetView.m_forceDisableInit = false;
        }
    }
}
