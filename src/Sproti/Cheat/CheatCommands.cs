/*
 * Registers seven Sproti console commands with Jotunn's CommandManager, and each command's Run
 * hands the work to other Sproti classes. Three commands have IsCheat false and work without
 * devcommands: find tree, find nursery and reload config. The other four are cheats: learn the
 * recipe, forget the recipe, spawn a freed Sproti, and play the move-in scene. The commands appear
 * only after Register has been called. Each command that acts on the player does nothing when
 * there is no local player.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Logger = Jotunn.Logger;
using UnityEngine;
using UnityEngine.UI;

namespace Sproti
{
	internal static class CheatCommands
	{
		/// <summary>
		/// Adds one new instance of each nested command class to the console.
		/// </summary>
		public static void Register()
		{
			CommandManager.Instance.AddConsoleCommand(new RecipeAdd());
			CommandManager.Instance.AddConsoleCommand(new RecipeRemove());
			CommandManager.Instance.AddConsoleCommand(new Free());
			CommandManager.Instance.AddConsoleCommand(new MoveIn());
			CommandManager.Instance.AddConsoleCommand(new FindTree());
			CommandManager.Instance.AddConsoleCommand(new FindNursery());
			CommandManager.Instance.AddConsoleCommand(new ReloadConfig());
		}

		private class FindTree : ConsoleCommand
		{
			public override string Name => "sproti_findtree";

			public override string Help => "Ping your nearest Sproti tree on the map and " +
				"list positions (with devcommands: all Sproti trees)";

			/// <summary>
			/// Jotunn allows commands with IsCheat false to run without devcommands enabled.
			/// </summary>
			public override bool IsCheat => false;

			public override void Run(string[] args)
			{
				if (Player.m_localPlayer)
				{
					// Passes whether devcommands are on, which the help text ties to listing every
					// Sproti tree instead of just the nearest.
					TreeLimit.Find(Player.m_localPlayer,
						Console.instance.IsCheatsEnabled(), "Sproti_Tree");
				}
			}
		}

		private class FindNursery : ConsoleCommand
		{
			public override string Name => "sproti_findnursery";

			public override string Help => "Ping your Sproti's tree nursery on the map and " +
				"list positions (with devcommands: all nurseries)";

			public override bool IsCheat => false;

			public override void Run(string[] args)
			{
				if (Player.m_localPlayer)
				{
					TreeLimit.Find(Player.m_localPlayer,
						Console.instance.IsCheatsEnabled(), "Sproti_NurseryMarker");
				}
			}
		}

		private class ReloadConfig : ConsoleCommand
		{
			public override string Name => "sproti_reload_config";

			public override string Help => "Reload Sproti's config file after editing it";

			public override bool IsCheat => false;

			public override void Run(string[] args)
			{
				// Re-reads the BepInEx config file of the Sproti plugin instance.
				Sproti.Instance.Config.Reload();
				Console.instance.Print("Sproti config reloaded");
			}
		}

		private class RecipeAdd : ConsoleCommand
		{
			public override string Name => "sproti_recipe_add";

			public override string Help => "Learn the Sproti tree (the nursery comes from the move-in scene)";

			public override bool IsCheat => true;

			public override void Run(string[] args)
			{
				if (Player.m_localPlayer)
				{
					RecipeUnlock.Learn(Player.m_localPlayer);
				}
			}
		}

		private class RecipeRemove : ConsoleCommand
		{
			public override string Name => "sproti_recipe_remove";

			public override string Help => "Forget the Sproti tree and nursery, replay the move-in scene";

			public override bool IsCheat => true;

			public override void Run(string[] args)
			{
				if (Player.m_localPlayer)
				{
					RecipeUnlock.Forget(Player.m_localPlayer);
				}
			}
		}

		private class Free : ConsoleCommand
		{
			public override string Name => "sproti_free";

			public override string Help => "Freed Sproti appears in front of you";

			public override bool IsCheat => true;

			public override void Run(string[] args)
			{
				Player player = Player.m_localPlayer;
				if (player && GameCamera.instance)
				{
					// Flattens the camera's view direction onto the ground plane. If the camera
					// looks almost straight up or down, the flattened length is 0.01 or less, so
					// the player's own facing is used instead.
					Vector3 ahead = GameCamera.instance.transform.forward;
					ahead.y = 0f;
					ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : player.transform.forward;

					// Example: a camera forward of (0.6, -0.8, 0) flattens to (1, 0, 0), so Sproti
					// spawns 3 m along +x from the player. The player's position is passed for
					// both the second and third points.
					FreedSproti.Spawn(player.transform.position + ahead * 3f,
									  player.transform.position, player.transform.position, false, false);
				}
			}
		}

		private class MoveIn : ConsoleCommand
		{
			public override string Name => "sproti_movein";

			public override string Help => "Move-in scene in front of you";

			public override bool IsCheat => true;

			public override void Run(string[] args)
			{
				Player player = Player.m_localPlayer;
				if (player && GameCamera.instance)
				{
					Vector3 ahead = GameCamera.instance.transform.forward;
					ahead.y = 0f;
					ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : player.transform.forward;

					Vector3 rest = player.transform.position + ahead * 3f;
					// Differs from sproti_free in two ways: the third point lies a further 3 m
					// beyond the rest point, and the last flag is true.
					FreedSproti.Spawn(rest, player.transform.position, rest + ahead * 3f, false, true);
				}
			}
		}
	}
}
