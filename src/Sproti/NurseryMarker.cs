/*
 * Puts a nursery piece on a live list and links it to its home, the nearest valid SprotiTree of
 * the same builder within TreeNursery.MaxDistance on the XZ plane. The home is cached and looked
 * up again when SprotiTree.HomesVersion changes or the cached tree turns invalid. Registering or
 * unregistering a marker increments that version, so every marker's cache is rebuilt. Update,
 * hover text and alt-use all depend on the home, and with no home the hover text asks NurseryLimit
 * whether the builder has a tree elsewhere.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sproti;

internal class NurseryMarker : MonoBehaviour, Interactable, Hoverable
{
	/// <summary>
	/// Holds only markers whose network view was valid in Awake. OnDestroy takes them out again.
	/// </summary>
	private static readonly List<NurseryMarker> Instances = new();

	private ZNetView m_nview;
	private Piece m_piece;
	private CircleProjector[] m_circles;
	private readonly SprotiMap m_map = new(SprotiMap.NurseryIcon, false);
	private int m_homeVersion = -1;
	private SprotiTree m_home;

	/// <summary>
	/// Health comes from the ZDO and defaults to TreeNursery.Health when unset. An invalid view or
	/// zero health counts as dead.
	/// </summary>
	internal bool Alive => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, TreeNursery.Health) > 0f;

	internal long Creator => m_piece.GetCreator();

	internal bool IsActive => Home;

	// The nearest valid tree of the same builder within range.
	private SprotiTree Home => Alive ? CachedHome() : null;

	private SprotiTree CachedHome()
	{
		// A null cached home is looked up again only on a version change. A cached tree is looked
		// up again also when it turns invalid.
		if (m_homeVersion != SprotiTree.HomesVersion || (m_home && !m_home.IsValid))
		{
			m_homeVersion = SprotiTree.HomesVersion;
			m_home = NearestInRange(SprotiTree.Instances.Where(tree => tree.IsValid && Builder(tree) == Creator), transform.position);
		}
		return m_home;
	}

	private static long Builder(SprotiTree tree) => tree.GetComponent<Piece>().GetCreator();

	/// <summary>
	/// Keeps candidates within range on the XZ plane and returns the closest, or null when none is
	/// in range.
	/// </summary>
	private static T NearestInRange<T>(IEnumerable<T> candidates, Vector3 position) where T : Component =>
		candidates.Select(c => (c, distance: Utils.DistanceXZ(c.transform.position, position)))
			.Where(c => c.distance <= TreeNursery.MaxDistance).OrderBy(c => c.distance).Select(c => c.c).FirstOrDefault();

	/// <summary>
	/// Finds the nearest live marker of the tree's builder around the tree, or null when the tree
	/// is missing or invalid.
	/// </summary>
	internal static NurseryMarker FindFor(SprotiTree home) => home && home.IsValid ? NearestInRange(All.Where(marker => marker.Creator == Builder(home)), home.transform.position) : null;

	internal static IEnumerable<NurseryMarker> All => Instances.Where(marker => marker.Alive);

	internal static IEnumerable<NurseryMarker> Of(long creator) => Instances.Where(marker => marker.Alive && marker.Creator == creator);

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_piece = GetComponent<Piece>();
		if (!m_nview || !m_nview.IsValid())
		{
			return;
		}
		// m_circles stays null for unregistered markers, and Update uses that to skip them.
		m_circles = GetComponentsInChildren<CircleProjector>(true);
		Instances.Add(this);
		SprotiTree.HomesVersion++;
	}

	private void OnDestroy()
	{
		// Increments the version only if this marker was registered, so markers with invalid views
		// do not cause lookups.
		if (Instances.Remove(this))
		{
			SprotiTree.HomesVersion++;
		}
		m_map.Remove();
	}

	private void Update()
	{
		if (m_circles == null)
		{
			return;
		}
		// The piece is passed only while the marker is alive and Sproti.MapHomes is on.
		m_map.Update(Alive && Sproti.MapHomes.Value ? m_piece : null, transform.position);
		SprotiTree tree = Home;
		bool visible = tree && tree.MarkersVisible;
		foreach (CircleProjector circle in m_circles)
		{
			if (circle.gameObject.activeSelf != visible)
			{
				// Calls SetActive only when the state differs.
				circle.gameObject.SetActive(visible);
			}
		}
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		SprotiTree tree = Home;
		// Only a non-hold alternate use by the local player with a home shows the areas. Any other
		// use returns false.
		if (hold || !alt || user != Player.m_localPlayer || !tree)
		{
			return false;
		}
		tree.ShowAreas();
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

	public string GetHoverText()
	{
		string text = SprotiTree.WithBuilder(m_piece.m_name, m_nview);
		SprotiTree home = Home;
		if (home)
		{
			// Only the Regrowth bit of the home's perks is shown.
			text += TreePerks.HoverLines(home.Perks & (int)TreePerks.Perk.Regrowth);
			text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $sproti_show_radius";
		}
		else
		{
			// Loaded trees of the builder are checked first, and the server cache second. Get may
			// also send a request.
			bool otherTree = SprotiTree.Instances.Any(tree => tree.IsValid && Builder(tree) == Creator) || (NurseryLimit.Get(Creator, out NurseryLimit.Info info) && info.HasTree);
			text += "\n<color=red>$sproti_inactive (" + (otherTree ? "$sproti_too_far" : "$sproti_no_tree") + ")</color>";
		}
		return Localization.instance.Localize(text);
	}

	public string GetHoverName() => Localization.instance.Localize(m_piece.m_name);

	public float GetHoverOffset() => 0f;
}
