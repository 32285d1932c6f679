using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Sproti
{
    // Perks bought at the tree's crafting panel. Each perk is an item with its own recipe;
    // crafting it unlocks the perk on the tree's network object instead of giving the item.
    internal static class TreePerks
    {
        /// <summary>
        /// The values are bit flags kept together in ints on the tree's ZDO, so changing one
        /// changes what saved trees have unlocked.
        /// </summary>
        public enum Perk
        {
            Radius = 1 << 0,
            Regrowth = 1 << 1,
            Chests = 1 << 3,
        }

        // One perk: its item, its icon, its cost and the recipe made from them.
        private class Definition
        {
            public Perk Perk;
            public string Prefab;
            public string Name;
            public string Icon;
            public (string item, int amount)[] Costs;
            /// <summary>
            /// Set by AddItems. Until then it is null, so the perk matches no recipe and adds no
            /// costs.
            /// </summary>
            public Recipe Recipe;
        }

        /// <summary>
        /// This order is the order of the hover lines, not the order of the bits.
        /// </summary>
        private static readonly Definition[] s_perks =
        {
            new Definition {
                Perk = Perk.Radius,
                Prefab = "Sproti_PerkRadius",
                Name = "sproti_perk_radius",
                Icon = "Sproti.perk_icon_area.png",
                Costs = new[] {("Cultivator", 1)},
            },
            new Definition {
                Perk = Perk.Chests,
                Prefab = "Sproti_PerkChests",
                Name = "sproti_perk_chests",
                Icon = "Sproti.perk_icon_storage.png",
                Costs = new[] {("FineWood", 20), ("Iron", 4)},
            },
            new Definition {
                Perk = Perk.Regrowth,
                Prefab = "Sproti_PerkRegrowth",
                Name = "sproti_perk_regrowth",
                Icon = "Sproti.perk_icon_regrowth.png",
                Costs = new[] {("Acorn", 10), ("YmirRemains", 3), ("Silver", 8)},
            },
        };

        private const int BigChestWidth = 6;
        private const int BigChestHeight = 4;

        /// <summary>
        /// Each of these three keys holds a mask of Perk bits. A cheated bit only counts together
        /// with its paid bit.
        /// </summary>
        private const string UnlockedKey = "sproti_perks";
        private const string PaidKey = "sproti_perks_paid";
        private const string CheatedKey = "sproti_perks_cheated";

        // When the tree gained its regrowth perk, which starts the clock for every
        // stump it covers (see TreeRegrowth.cs).
        private const string RegrowthSinceKey = "sproti_regrowth_since";

        // How a perk was paid for: not at all, with ordinary items, or with items that
        // were cheated in.
        private const int Free = 0;
        /// <summary>
        /// Sent through the unlock RPC as plain ints.
        /// </summary>
        private const int Paid = 1;
        private const int PaidCheated = 2;

        /// <summary>
        /// Registers every perk as an item whose recipe is crafted at the given station.
        /// </summary>
        public static void AddItems(CraftingStation station)
        {
            foreach (Definition perk in s_perks)
            {
                // Name and description are localization tokens. The description token is the name
                // with "_desc" appended.
                ItemConfig config = new ItemConfig {
                    Name = "$" + perk.Name,
                    Description = "$" + perk.Name + "_desc",
                    StackSize = 1,
                    Icons = new[] {Sproti.LoadSprite(perk.Icon, 0f)},
                };
                foreach ((string item, int amount) in perk.Costs)
                {
                    // A perk has one level, so no amount is added per extra level.
                    config.AddRequirement(item, amount, 0);
                }

                // Cloned from Resin. The item itself is never handed out, because Unlock replaces
                // the crafting.
                CustomItem purchased = new CustomItem(perk.Prefab, "Resin", config);
                // Ties the recipe to this station. Find later matches perks against this exact
                // recipe object.
                purchased.Recipe.Recipe.m_craftingStation = station;
                perk.Recipe = purchased.Recipe.Recipe;

                ItemManager.Instance.AddItem(purchased);
            }
        }

        /// <summary>
        /// Widens a chest, and its inventory, to the chest perk's size.
        /// </summary>
        public static void EnlargeChest(Container chest)
        {
            // Returns for a destroyed chest and for one already at full width, so repeated calls
            // change nothing.
            if (!chest || chest.m_width >= BigChestWidth)
            {
                return;
            }

            chest.m_width = BigChestWidth;
            // Height only grows: a 5x2 chest becomes 6x4, and a 5x5 chest becomes 6x5.
            chest.m_height = Mathf.Max(chest.m_height, BigChestHeight);

            Inventory inventory = chest.GetInventory();
            inventory.m_width = BigChestWidth;
            inventory.SetHeight(Mathf.Max(inventory.GetHeight(), BigChestHeight));
        }

        /// <summary>
        /// One coloured line per unlocked perk, in s_perks order, each starting with a newline. For
        /// example, unlocked = 3 gives the radius and regrowth lines, and 0 gives an empty string.
        /// </summary>
        public static string HoverLines(int unlocked)
        {
            return string.Concat(s_perks
                .Where(perk => (unlocked & (int)perk.Perk) != 0)
                .Select(perk => "\n<color=#9fd27a>+ $" + perk.Name + "</color>"));
        }

        /// <summary>
        /// Upgradable items in a cost have to be paid at level one, so the inventory must
        /// hold enough of each of them at that quality.
        /// </summary>
        private static bool HaveLevelOne(Inventory inventory, Recipe recipe)
        {
            // Materials and costs with no item always pass. Counting is by shared name at quality
            // 1, so higher-quality copies don't count.
            return recipe.m_resources.All(cost =>
                !IsUpgradable(cost.m_resItem) ||
                inventory.CountItems(cost.m_resItem.m_itemData.m_shared.m_name, 1) >= cost.m_amount);
        }

        private static bool IsUpgradable(ItemDrop item)
        {
            return item && item.m_itemData.m_shared.m_maxQuality > 1 &&
                   item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material;
        }

        /// <summary>
        /// Whether the player can pay for a perk; free tells whether no cost applies at all.
        /// </summary>
        private static bool CanPay(Player player, Recipe recipe, out bool free)
        {
            // With no cost, the player's items are never checked or taken.
            free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            if (free)
            {
                return true;
            }

            if (!player.HaveRequirements(recipe, false, 1))
            {
                return false;
            }

            // Reached only when the general check passed, so the message below explains only a
            // failed level-one check.
            if (HaveLevelOne(player.GetInventory(), recipe))
            {
                return true;
            }

            player.Message(MessageHud.MessageType.Center, "$msg_sproti_perk_level1");
            return false;
        }

        /// <summary>
        /// The perk a recipe unlocks, or null if the recipe is no perk's.
        /// </summary>
        private static Definition Find(Recipe recipe)
        {
            if (!recipe)
            {
                return null;
            }
            // Compared by reference against the recipe AddItems kept.
            return s_perks.FirstOrDefault(perk => perk.Recipe == recipe);
        }

        /// <summary>
        /// Whether the prefab is one of the perk items.
        /// </summary>
        private static bool IsPerkItem(GameObject prefab)
        {
            // Matched by prefab name.
            return prefab && s_perks.Any(perk => perk.Prefab == prefab.name);
        }

        public static int Unlocked(ZDO tree)
        {
            return tree.GetInt(UnlockedKey);
        }

        /// <summary>
        /// When the tree gained its regrowth perk; zero before it has one.
        /// </summary>
        public static long RegrowthSince(ZDO tree)
        {
            return tree.GetLong(RegrowthSinceKey);
        }

        private static SprotiTree TreeOf(CraftingStation station)
        {
            return station ? station.GetComponent<SprotiTree>() : null;
        }

        // -- unlocking ----------------------------------------------------

        private const string UnlockRpc = "Sproti_Unlock";

        // How often an unlock is passed on after the tree's ownership moved, so that it
        // can't be handed round forever.
        private const int MaxHops = 3;

        /// <summary>
        /// Registered on every tree's view. The sender is not used.
        /// </summary>
        public static void RegisterRpc(ZNetView nview)
        {
            nview.Register<int, int, int>(UnlockRpc, (sender, perk, payment, hops) =>
            {
                HandleUnlock(nview, perk, payment, hops);
            });
        }

        /// <summary>
        /// Not applied locally: another player may own the tree, in which case the write
        /// would never replicate.
        /// </summary>
        private static void RequestUnlock(ZNetView nview, Perk perk, int payment)
        {
            if (!nview || !nview.IsValid())
            {
                return;
            }

            // With no owner, the RPC would have nobody to run it, so the requester takes ownership
            // first.
            if (!nview.GetZDO().HasOwner())
            {
                nview.ClaimOwnership();
            }
            // Hops start at zero; see MaxHops.
            nview.InvokeRPC(UnlockRpc, (int)perk, payment, 0);
        }

        private static void HandleUnlock(ZNetView nview, int perk, int payment, int hops)
        {
            if (!nview.IsValid())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            // Only the owner writes, so the change replicates from there.
            if (nview.IsOwner())
            {
                // The regrowth clock starts when the perk is first unlocked.
                if (perk == (int)Perk.Regrowth && (Unlocked(zdo) & perk) == 0)
                {
                    zdo.Set(RegrowthSinceKey, ZNet.instance.GetTime().Ticks);
                }

                // This has to come after the regrowth check above, which reads the bit before it
                // is set. A repeated unlock then keeps the first start time.
                SetBit(zdo, UnlockedKey, perk, true);

                // A clean payment is recorded once, and a cheated one only where none was
                // recorded. A free unlock records nothing, so taking the tree down gives nothing
                // back for it.
                bool wasPaid = (zdo.GetInt(PaidKey) & perk) != 0;
                bool wasCheated = (zdo.GetInt(CheatedKey) & perk) != 0;

                if (payment == Paid && (!wasPaid || wasCheated))
                {
                    // A proper payment replaces one made with cheated items.
                    SetBit(zdo, PaidKey, perk, true);
                    SetBit(zdo, CheatedKey, perk, false);
                }
                else if (payment == PaidCheated && !wasPaid)
                {
                    SetBit(zdo, PaidKey, perk, true);
                    SetBit(zdo, CheatedKey, perk, true);
                }
            }
            else if (zdo.GetOwner() != 0 && hops < MaxHops)
            {
                // Ownership moved between the click and arrival; keep following it.
                nview.InvokeRPC(UnlockRpc, perk, payment, hops + 1);
            }
        }

        /// <summary>
        /// Skips the write when the bit is already in that state. For example, bits 0b101 with bit
        /// 0b100 cleared gives 0b001.
        /// </summary>
        private static void SetBit(ZDO zdo, string key, int bit, bool on)
        {
            int bits = zdo.GetInt(key);
            int updated = on ? bits | bit : bits & ~bit;
            if (updated != bits)
            {
                zdo.Set(key, updated);
            }
        }

        /// <summary>
        /// All requirements of the perks in the mask, perk by perk. Perks without a recipe add
        /// nothing.
        /// </summary>
        private static Piece.Requirement[] Costs(int perks)
        {
            return s_perks
                .Where(perk => (perks & (int)perk.Perk) != 0 && perk.Recipe)
                .SelectMany(perk => perk.Recipe.m_resources)
                .ToArray();
        }

        private static void DropItems(Piece piece, Piece.Requirement[] costs, bool cheated)
        {
            Vector3 position = piece.transform.position +
                               Vector3.up * piece.m_returnResourceHeightOffset;

            foreach (Piece.Requirement requirement in costs)
            {
                // Costs with no item, or ones marked not to be recovered, drop nothing.
                GameObject prefab = requirement.m_resItem && requirement.m_recover
                    ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(requirement.m_resItem.name))
                    : null;
                int left = prefab ? requirement.m_amount : 0;

                while (left > 0)
                {
                    // Dropped in stacks no larger than the item allows: 25 of an item that stacks
                    // to 20 drop as 20 and 5.
                    ItemDrop produced = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity)
                        .GetComponent<ItemDrop>();
                    produced.SetStack(Mathf.Min(left, produced.m_itemData.m_shared.m_maxStackSize));
                    ItemDrop.OnCreateNew(produced);
                    if (cheated)
                    {
                        produced.m_itemData.m_cheated = true;
                    }
                    // Counts down by the stack actually set.
                    left -= produced.m_itemData.m_stack;
                }
            }
        }

        // -- hiding ---------------------------------------------------------

        // Removing them from the panel's list is what removes their rows, which are built
        // from that list.
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class HideUnlocked
        {
            /// <summary>
            /// Away from a tree, every perk recipe is hidden. At a tree, only the perks it already
            /// has are hidden.
            /// </summary>
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                SprotiTree tree = TreeOf(__instance.GetCurrentCraftingStation());
                int unlocked = tree ? tree.Perks : 0;

                available.RemoveAll(recipe =>
                {
                    Definition perk = Find(recipe);
                    return perk != null && (!tree || (unlocked & (int)perk.Perk) != 0);
                });
            }
        }

#pragma warning disable HAR003

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(GameObject), typeof(int))]
        private static class NoInventorySpace
        {
            /// <summary>
            /// Only turns a refusal into a pass, and only for perk items.
            /// </summary>
            private static void Postfix(GameObject prefab, ref bool __result)
            {
                if (!__result && IsPerkItem(prefab))
                {
                    // A perk never lands in the inventory, so a full one mustn't keep it
                    // from being bought.
                    __result = true;
                }
            }
        }

        // The weight line means nothing on an item that is never carried.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class NoWeight
        {
            /// <summary>
            /// Matches the unlocalized weight line from its newline up to the next one.
            /// </summary>
            private static readonly System.Text.RegularExpressions.Regex WeightLine =
                new System.Text.RegularExpressions.Regex(@"\n\$item_weight: [^\n]*");

            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (item != null && IsPerkItem(item.m_dropPrefab))
                {
                    __result = WeightLine.Replace(__result, "");
                }
            }
        }

#pragma warning restore HAR003

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        private static class CheckCostsBeforeCrafting
        {
            // A perk's cost is checked before the panel starts crafting it.
            private static bool Prefix(InventoryGui __instance)
            {
                // Find returns null for a null recipe, so an empty selection goes through
                // unchanged.
                Recipe recipe = __instance.m_selectedRecipe.Recipe;
                // Returning false skips OnCraftPressed, so crafting never starts for a perk the
                // player can't pay for.
                return Find(recipe) == null || CanPay(Player.m_localPlayer, recipe, out _);
            }
        }

        // -- unlocking ----------------------------------------------------

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class Unlock
        {
            /// <summary>
            /// Returns false for every perk recipe, so the base game never crafts the perk item.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, Player player)
            {
                Recipe recipe = __instance.m_craftRecipe;
                Definition perk = Find(recipe);
                if (perk == null)
                {
                    return true; // an ordinary recipe: crafting as the base game would
                }

                CraftingStation station = player.GetCurrentCraftingStation();
                SprotiTree tree = TreeOf(station);

                // Only a tree that lacks the perk can unlock it.
                if (!tree || (tree.Perks & (int)perk.Perk) != 0)
                {
                    return false;
                }

                if (!CanPay(player, recipe, out bool free))
                {
                    return false;
                }

                // Must run before ConsumeResources, which takes away the items whose cheated flag
                // is read here.
                int payment = free ? Free
                    : player.GetInventory().ItemCheated(recipe.m_resources, 1) ? PaidCheated
                    : Paid;

                if (!free)
                {
                    player.ConsumeResources(recipe.m_resources, 1, 1);
                }

                // Only requested here. The bit appears once the owner has handled the RPC.
                RequestUnlock(tree.GetComponent<ZNetView>(), perk.Perk, payment);

                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
                __instance.UpdateCraftingPanel();
                return false;
            }
        }

        // Taking down a tree gives back what its perks cost.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class DropPerkCosts
        {
            /// <summary>
            /// __state stays null unless m_resources is swapped. When it is swapped, __state holds
            /// the piece's own list for Postfix to put back.
            /// </summary>
            private static void Prefix(Piece __instance, out Piece.Requirement[] __state)
            {
                __state = null;

                ZNetView nview = __instance.m_nview;
                if (!__instance.GetComponent<SprotiTree>() || !nview || !nview.IsValid())
                {
                    return;
                }

                ZDO zdo = nview.GetZDO();
                int paid = zdo.GetInt(PaidKey);
                // A cheated bit without its paid bit is ignored.
                int cheated = zdo.GetInt(CheatedKey) & paid;
                bool instantBuild = zdo.GetBool(ZDOVars.s_cheated) && !PlayerProfile.s_bypassCheatChecks;

                // Costs paid with cheated items come back cheated.
                DropItems(__instance, Costs(cheated), true);

                // The perks paid for with ordinary items.
                Piece.Requirement[] fromResources = Costs(paid & ~cheated);
                if (fromResources.Length == 0)
                {
                    return;
                }

                // Under the free-build key these costs are dropped here. They come back cheated
                // only if the piece was placed with a cheat and cheat checks aren't bypassed.
                if (ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey()))
                {
                    DropItems(__instance, fromResources, instantBuild);
                    return;
                }

                // Otherwise the costs are dropped along with the piece's own resources.
                __state = __instance.m_resources;
                __instance.m_resources = __state.Concat(fromResources).ToArray();
            }

            private static void Postfix(Piece __instance, Piece.Requirement[] __state)
            {
                if (__state != null)
                {
                    // Restored so the perk costs don't stay on the piece and get dropped again.
                    __instance.m_resources = __state;
                }
            }
        }
    }
}
