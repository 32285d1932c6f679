/*
 * Reaps ripe crops within a tree's radius into a container. Every Pickable is recorded at Awake by
 * a Harmony postfix, and Candidates scans that set across frames for crops that can be picked, are
 * not blocked and whose largest yield fits. ChooseSort and TakeNearest choose from that list, and
 * Harvest calls the game's pick RPC and moves newly spawned ItemDrops into the inventory. A
 * transpiler on RPC_Pick replaces its direct use of the local player, which yields ZDOID.None when
 * there is none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Sproti;

// Reaping the ripe plants within the Sproti Tree's reach into its container.
internal static class Harvesting {
    internal static List<GameObject> CultivatorPieces() {
        return ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
    }

    // The pickable prefabs that the Cultivator's seeds grow into.
    private static HashSet<string> CropPickableNames() {
        // Only seeds needing cultivated ground count; plants that grow without it are left out.
        HashSet<string> result = new HashSet<string>();
        foreach (GameObject piece in CultivatorPieces()) {
            if (piece.GetComponent<Plant>() is Plant seed && seed.m_needCultivatedGround) {
                foreach (GameObject prefab in seed.m_grownPrefabs) {
                    if (prefab && prefab.GetComponent<Pickable>()) {
                        result.Add(prefab.name);
                    }
                }
            }
        }
        return result;
    }

    // Pickables come from a registry filled as they awake, rather than from a scan of the area.
    private static readonly HashSet<Pickable> s_pickables = new HashSet<Pickable>();

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    private static class ServerPickEffects {
        /// <summary>
        /// Returns ZDOID.None when there is no local player.
        /// </summary>
        private static ZDOID EffectSource() {
            Player player = Player.m_localPlayer;
            return player ? player.GetZDOID() : ZDOID.None;
        }

        /// <summary>
        /// Finds the load of Player.m_localPlayer followed by its GetZDOID call, replaces the load
        /// with a call to EffectSource (which already returns the ZDOID) and turns the GetZDOID
        /// call into a no-op. Patching throws if the pattern is absent.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            return new CodeMatcher(instructions)
                .MatchStartForward(new CodeMatch(OpCodes.Ldsfld, AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer))),
                    new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(Character), nameof(Character.GetZDOID))))
                .ThrowIfInvalid("Pickable.RPC_Pick local player effect source not found")
                .Set(OpCodes.Call, AccessTools.Method(typeof(ServerPickEffects), nameof(EffectSource))).Advance(1)
                .Set(OpCodes.Nop, null)
                .InstructionEnumeration();
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    private static class RegisterPickable {
        private static void Postfix(Pickable __instance) {
            s_pickables.Add(__instance);
        }
    }

    // Collects every ripe plant within the tree's reach whose harvest fits into the output.
    public static IEnumerator Candidates(SprotiTree tree, Inventory output, Func<Vector3, bool> blocked, List<Pickable> result) {
        // The crop set is rebuilt on every call.
        HashSet<string> crops = CropPickableNames();

        s_pickables.RemoveWhere(p => !p);
        // A copy is iterated because new pickables can awake and change the set while this
        // coroutine waits a frame.
        List<Pickable> registered = new List<Pickable>(s_pickables);
        foreach (Pickable pickable in registered) {
            // When the search budget runs out it yields a frame, stopping if the tree was
            // destroyed meanwhile.
            if (SearchBudget.Exhausted) {
                yield return null;
                if (!tree) {
                    yield break;
                }
            }

            if (pickable && pickable.gameObject.activeInHierarchy && Utils.DistanceXZ(pickable.transform.position, tree.transform.position) <= tree.Radius
                && pickable.m_nview && pickable.m_nview.IsValid() && pickable.m_itemPrefab && IsPlant(pickable, crops)
                && pickable.CanBePicked() && !blocked(pickable.transform.position) && Fits(output, MaxYield(pickable))) {
                result.Add(pickable);
            }
        }
    }

    private static bool IsPlant(Pickable pickable, HashSet<string> crops) {
        // Counts as a plant if picking raises Farming or its prefab is a Cultivator crop.
        return pickable.m_pickRaiseSkill == Skills.SkillType.Farming || crops.Contains(Utils.GetPrefabName(pickable.gameObject));
    }

    // Items with free stack space first, then the closest.
    public static GameObject ChooseSort(List<Pickable> candidates, Inventory output, Vector3 from) {
        // Sort key 0 for items that still have free stack space, 1 otherwise, then distance;
        // returns the chosen item prefab, or null for an empty list.
        Pickable pickable = candidates.OrderBy(p => output.FindFreeStackSpace(ItemName(p.m_itemPrefab), Game.m_worldLevel) <= 0 ? 1 : 0)
            .ThenBy(p => Vector3.Distance(p.transform.position, from)).FirstOrDefault();
        return pickable ? pickable.m_itemPrefab : null;
    }

    // The nearest remaining candidate whose harvest fits, taken off the list.
    public static Pickable TakeNearest(List<Pickable> candidates, SprotiTree tree, Inventory output, Vector3 from, Func<Vector3, bool> blocked) {
        // Drops candidates that are gone, already picked, outside the radius or blocked, then
        // scans by squared distance, skipping ones whose yield no longer fits.
        candidates.RemoveAll(p => !p || !p.m_nview || !p.m_nview.IsValid() || !p.CanBePicked()
            || Utils.DistanceXZ(p.transform.position, tree.transform.position) > tree.Radius || blocked(p.transform.position));

        int index = -1;
        float best = float.MaxValue;
        for (int i = 0; i < candidates.Count; ++i) {
            float distance = (candidates[i].transform.position - from).sqrMagnitude;
            if (distance < best && YieldFits(candidates[i], output)) {
                index = i;
                best = distance;
            }
        }

        if (index < 0) {
            return null;
        }

        Pickable result = candidates[index];
        candidates.RemoveAt(index);
        return result;
    }

    public static string SortName(GameObject sort) {
        return Localization.instance.Localize(ItemName(sort));
    }

    private static string ItemName(GameObject item) {
        return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    }

    // The most one harvest can produce, so that whether the tree can take it is known up front.
    private static Dictionary<GameObject, int> MaxYield(Pickable pickable) {
        Dictionary<GameObject, int> result = new Dictionary<GameObject, int>();

        // Example: m_amount 1 and extra drops with dropMax 1 and stackMax 2 at a resource rate of
        // 1.5 give rolls 1 × ceil(1.5) = 2 and perRoll ceil(3) = 3, so 6 extra on top of the
        // scaled main amount. Rates below 1 count as 1, and an extra item matching the main one is
        // summed.
        int amount = pickable.m_dontScale ? pickable.m_amount : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
        result[pickable.m_itemPrefab] = amount;

        DropTable extraDrops = pickable.m_extraDrops;
        if (!extraDrops.IsEmpty()) {
            float rate = Mathf.Max(1f, Game.m_resourceRate);
            int rolls = extraDrops.m_dropMax * Mathf.CeilToInt(rate);
            foreach (DropTable.DropData drop in extraDrops.m_drops) {
                int perRoll = drop.m_dontScale ? drop.m_stackMax : Mathf.CeilToInt(drop.m_stackMax * rate);
                result.TryGetValue(drop.m_item, out int previous);
                result[drop.m_item] = previous + perRoll * rolls;
            }
        }

        return result;
    }

    public static bool YieldFits(Pickable pickable, Inventory output) {
        return Fits(output, MaxYield(pickable));
    }

    // Free stack space per item first, the rest in empty slots.
    private static bool Fits(Inventory inventory, Dictionary<GameObject, int> maxYield) {
        int requiredSlots = 0;
        foreach (KeyValuePair<GameObject, int> yield in maxYield) {
            ItemDrop.ItemData itemData = yield.Key.GetComponent<ItemDrop>().m_itemData;
            int shortfall = Mathf.Max(0, yield.Value - inventory.FindFreeStackSpace(itemData.m_shared.m_name, Game.m_worldLevel));
            int maxStack = Mathf.Max(1, itemData.m_shared.m_maxStackSize);
            requiredSlots += (shortfall + maxStack - 1) / maxStack;
        }
        return requiredSlots <= inventory.GetEmptySlots();
    }

    public static bool Harvest(Pickable pickable, Container output) {
        Inventory inventory = output.GetInventory();
        // Checked again at harvest time, since the container or the plant may have changed since
        // the candidate was chosen.
        if (pickable.m_picked || !pickable.CanBePicked() || !Fits(inventory, MaxYield(pickable))) {
            return false;
        }

        // The game drops the harvest on the ground; what was dropped is moved into the output.
        HashSet<ItemDrop> before = new HashSet<ItemDrop>(ItemDrop.s_instances);
        pickable.m_nview.InvokeRPC("RPC_Pick", 0);

        foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d && !before.Contains(d)).ToList()) {
            // Only drops this client owns and that fit are moved into the container; the rest stay
            // on the ground, and true is still returned.
            if (drop.m_nview.IsOwner() && inventory.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack) && inventory.AddItem(drop.m_itemData)) {
                ZNetScene.instance.Destroy(drop.gameObject);
            } else {
                Sproti.Log.LogDebug($"harvest overflow {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} stays on the ground");
            }
        }
        return true;
    }
}
