/*
 * Builds the creature prefab by cloning the deer, replacing its BaseAI with a SprotiAI that
 * inherits the deer's configured values, removing taming, breeding and drops, then retuning
 * movement and senses, swapping the visual and registering the prefab with Jotunn. A Harmony
 * postfix fills in hover text for SprotiAI characters when the game returns none.
 */
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Sproti;

/// Creature prefab, cloned from the deer and given its own AI and visual.
internal static class SprotiCreature
{
    public const string PrefabName = "Sproti_Creature";

    public static GameObject CreatePrefab()
    {
        var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Deer");
        var vanilla = prefab.GetComponent<BaseAI>();
        var ai = prefab.AddComponent<SprotiAI>();
        // Copies only the public and [SerializeField] instance fields declared on BaseAI itself,
        // so SprotiAI keeps the deer's settings; DeclaredOnly skips fields from BaseAI's base
        // classes.
        foreach (var field in typeof(BaseAI).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
            {
                field.SetValue(ai, field.GetValue(vanilla));
            }
        }
        // Runs only after the values are copied; DestroyImmediate removes the AI at once, so the
        // prefab never carries two AIs.
        Object.DestroyImmediate(vanilla);
        foreach (var type in new System.Type[] { typeof(Tameable), typeof(Procreation) })
        {
            var component = prefab.GetComponent(type);
            if (component) Object.DestroyImmediate(component);
        }
        ai.m_randomMoveRange = 3f;
        ai.m_canBeAlerted = true;
        ai.m_viewRange = 12f;
        ai.m_hearRange = 8f;
        ai.m_alertedEffects = new EffectList();
        ai.m_idleSound = new EffectList();
        ai.m_pathAgentType = Pathfinding.AgentType.HumanoidAvoidWater;
        ai.m_avoidWater = true;
        Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
        var character = prefab.GetComponent<Character>();
        character.m_name = "$sproti_creature";
        character.m_aiSkipTarget = true;
        character.m_hideHud = true;
        character.m_canSwim = false;
        character.m_walkSpeed = 2.2f;
        character.m_speed = 2.3f;
        character.m_runSpeed = 4f;
        character.m_turnSpeed = 360f;
        character.m_runTurnSpeed = 720f;
        character.m_deathEffects = new EffectList();
        SprotiVisual.Replace(prefab);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, fixReference: false));
        return prefab;
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    private static class HoverText
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            var ai = __instance.GetComponent<SprotiAI>();
            // Only an empty result is replaced, with FriendName preferred and GetHoverName used
            // when it is null.
            if (string.IsNullOrEmpty(__result) && ai) __result = ai.FriendName ?? __instance.GetHoverName();
        }
    }
}
