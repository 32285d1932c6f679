using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sproti
{
  // Plants the seeds and saplings a tree's chest carries: crops on cultivated ground around the
  // tree, saplings inside the tree's nursery area.
  internal static class Planting
  {
    private const float GridStep = 0.5f;
    // Extra reach added to a plant's grow radius when measuring against other plants.
    private const float ColliderReach = 0.5f;
    // Distance from a spot at which the surrounding ground is sampled for cultivation.
    private const float EdgePadding = 0.5f;
    // Number of rim samples taken around each candidate.
    private const int EdgeSamples = 8;
    // Candidates walked between budget checks.
    private const int BudgetCheckEvery = 16;
    /// <summary>
    /// 0 means the mask has not been looked up yet. The lookup result is then cached.
    /// </summary>
    private static int s_roofMask;
    private static int s_spaceMask;
    // Anything above a spot that counts as a roof.
    private static int RoofMask => s_roofMask != 0 ? s_roofMask
      : (s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece"));
    // Anything occupying a spot: plants, terrain objects and buildings.
    private static int SpaceMask => s_spaceMask != 0 ? s_spaceMask
      : (s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
    // Shared results buffer for every overlap query, grown when it fills up.
    private static Collider[] s_hits = new Collider[64];
    private static int Overlap(Vector3 pos, float radius)
    {
      int count;
      // A full buffer may mean results were cut off, so the buffer doubles (64, 128, …) and the
      // query repeats until it comes back with room to spare.
      while ((count = Physics.OverlapSphereNonAlloc(pos, radius, s_hits, SpaceMask)) == s_hits.Length)
        s_hits = new Collider[s_hits.Length * 2];
      return count;
    }
    // Cultivator pieces that are plain plants on cultivated ground with a single material,
    // followed by every known sapling.
    private static List<Piece> PlantablePieces() => Harvesting.CultivatorPieces()
      .Select(prefab => new
      {
        Piece = prefab.GetComponent<Piece>(),
        Plant = prefab.GetComponent<Plant>()
      })
      .Where(p => p.Piece && p.Plant && p.Plant.m_needCultivatedGround
        && p.Plant.m_attachDistance <= 0 && p.Plant.m_growRadiusVines <= 0
        && p.Piece.m_resources.Length == 1 && p.Piece.m_resources[0].m_resItem)
      .Select(p => p.Piece)
      .Concat(TreeRegrowth.Saplings)
      .ToList();
    private static Piece.Requirement Material(Piece piece) => piece.m_resources[0];
    private static string MaterialName(Piece piece) => Material(piece).m_resItem.m_itemData.m_shared.m_name;
    internal static bool IsTreeSeed(string itemName) => TreeRegrowth.Saplings.Exists(piece => MaterialName(piece) == itemName);
    public static string MaterialPrefab(Piece piece) => Material(piece).m_resItem.name;
    internal static bool IsTreeThought(string thought) =>
      TreeRegrowth.Saplings.Exists(piece => thought == SprotiThought.Plant(MaterialPrefab(piece)));
    // The first slot, in slot order, holding the piece's material - only if that slot alone
    // covers the requirement.
    private static ItemDrop.ItemData MaterialSlot(Inventory inventory, Piece piece)
    {
      ItemDrop.ItemData slot = SlotOrder(inventory).FirstOrDefault(item => item.m_shared.m_name == MaterialName(piece));
      // Only the single slot counts. A slot of 1 against a requirement of 2 gives null, even if
      // later slots hold more.
      return slot != null && slot.m_stack >= Material(piece).m_amount ? slot : null;
    }
    public static bool HasMaterial(Container input, Piece piece) =>
      MaterialSlot(input.GetInventory(), piece) != null;
    // The item a planted piece's Thought shows: the material for a sapling, for a crop the
    // first item it grows, falling back to the material.
    public static string ThoughtItem(Piece piece) => TreeRegrowth.Saplings.Contains(piece) ? MaterialPrefab(piece)
      : (piece.GetComponent<Plant>().m_grownPrefabs.Where(prefab => prefab)
          .Select(prefab => prefab.GetComponent<Pickable>()).FirstOrDefault(pickable => pickable && pickable.m_itemPrefab)?.m_itemPrefab.name
        ?? MaterialPrefab(piece));
    // Whether the crop planted from this item refuses the tree's climate. Saplings answer false.
    public static bool WontGrowAt(SprotiTree tree, string itemName)
    {
      // An item that plants nothing gives a null piece, and the answer is false.
      Piece piece = PlantablePieces().FirstOrDefault(p => MaterialName(p) == itemName);
      if (TreeRegrowth.Saplings.Contains(piece)) return false;
      Heightmap heightmap = Heightmap.FindHeightmap(tree.transform.position);
      return piece && heightmap && !ClimateFits(piece.GetComponent<Plant>(), heightmap, tree.transform.position);
    }
    // The result of PlanRound, handed back through a reference since the search yields.
    public sealed class Plan
    {
      public Piece Piece;
      // Every spot found for the piece, up to the amount the chest can pay for.
      public List<Vector3> Spots;
    }
    private struct Candidate
    {
      public Vector3 Position;
      public Heightmap Heightmap;
      // Whether the ground under the spot is plantable, asked once and reused by later checks.
      public bool? GroundUsable;
    }
    public static IEnumerator PlanRound(SprotiTree tree, Inventory input,
      System.Func<Vector3, bool> blocked, Plan plan)
    {
      List<Piece> pieces = PlantablePieces();
      // Zero when nothing is plantable. Otherwise it is the widest grow radius of any plantable,
      // used to size the neighbour searches.
      float maxGrowRadius = pieces.Count > 0 ? pieces.Max(p => p.GetComponent<Plant>().m_growRadius) : 0f;
      // The tree's own climate, asked once for every crop kind.
      Heightmap treeHeightmap = Heightmap.FindHeightmap(tree.transform.position);
      List<ItemDrop.ItemData> items = SlotOrder(input);
      // Candidate grids built on first use: around the tree for crops, around the nursery for saplings.
      List<Candidate> cropCandidates = null, treeCandidates = null;
      TreeNursery nursery = tree.GetComponent<TreeNursery>();
      long creator = tree.GetComponent<Piece>().GetCreator();
      HashSet<Piece> tried = new HashSet<Piece>();
      // Zone readiness, cached for this pass.
      Dictionary<Vector2s, bool> zonesReady = new Dictionary<Vector2s, bool>();
      foreach (ItemDrop.ItemData item in items)
      {
        Piece piece = pieces.FirstOrDefault(p => MaterialName(p) == item.m_shared.m_name);
        // One search per kind.
        if (!piece || !tried.Add(piece)) continue;
        Plant plant = piece.GetComponent<Plant>();
        bool sapling = TreeRegrowth.Saplings.Contains(piece);
        if (sapling && !nursery.HasArea) continue;
        if (!sapling && (!treeHeightmap || !ClimateFits(plant, treeHeightmap, tree.transform.position))) continue;
        // Whole plantings only.
        int amount = RunAmount(items, item) / Mathf.Max(1, Material(piece).m_amount);
        if (amount <= 0) continue;
        // Each grid is built lazily, once per pass, and reused by every kind of its category.
        List<Candidate> candidates = sapling ? (treeCandidates ??= NurseryGrid(tree, nursery)) : (cropCandidates ??= Grid(tree));
        Vector3 areaCenter = sapling ? nursery.Center : tree.transform.position;
        float areaRadius = sapling ? TreeNursery.Radius : tree.Radius;
        var spots = new List<Vector3>();
        IEnumerator find = FindSpots(tree, piece, maxGrowRadius, amount, blocked, creator, candidates,
          areaCenter, areaRadius, zonesReady, spots);
        while (find.MoveNext())
          yield return null;
        // The tree may have been destroyed while the search was running.
        if (!tree) yield break;
        // The first kind, in slot order, that finds any spot wins. If none does, plan is left
        // untouched.
        if (spots.Count > 0)
        {
          plan.Piece = piece;
          plan.Spots = spots;
          yield break;
        }
      }
    }
    // The inventory's items of the current world level, row by row, left to right.
    private static List<ItemDrop.ItemData> SlotOrder(Inventory inventory) =>
      inventory.GetAllItems().Where(item => item.m_worldLevel == Game.m_worldLevel)
        .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
    public static bool IsFront(Container input, Piece piece)
    {
      ItemDrop.ItemData slot = MaterialSlot(input.GetInventory(), piece);
      // True only when the slot that pays for the piece is the very first slot in order.
      return slot != null && SlotOrder(input.GetInventory()).FirstOrDefault() == slot;
    }
    // Sums the consecutive slots of the same item starting at the given one.
    private static int RunAmount(List<ItemDrop.ItemData> items, ItemDrop.ItemData first)
    {
      int amount = 0, i = items.IndexOf(first);
      // The run ends at the first slot holding a different item, even if the same item appears
      // again later.
      while (i < items.Count && items[i].m_shared.m_name == first.m_shared.m_name)
        amount += items[i++].m_stack;
      return amount;
    }
    // A disc around the tree, nearest first.
    private static List<Candidate> Grid(SprotiTree tree)
    {
      Vector3 center = tree.transform.position;
      float radius = tree.Radius;
      // For example, a radius of 5 gives 10 cells each way: a 21 × 21 grid, trimmed to the disc.
      int cells = Mathf.FloorToInt(radius / GridStep);
      var candidates = new List<Candidate>();
      for (int dx = -cells; dx <= cells; dx++)
        for (int dz = -cells; dz <= cells; dz++)
        {
          Vector3 offset = new Vector3(dx * GridStep, 0f, dz * GridStep);
          if (offset.sqrMagnitude <= radius * radius)
            candidates.Add(new Candidate { Position = center + offset });
        }
      return candidates.OrderBy(c => (c.Position - center).sqrMagnitude).ToList();
    }
    // The nursery area's grid, nearest to the tree first.
    private static List<Candidate> NurseryGrid(SprotiTree tree, TreeNursery nursery)
    {
      var candidates = new List<Candidate>();
      int cells = Mathf.FloorToInt(TreeNursery.Radius / GridStep);
      Vector3 center = nursery.Center;
      for (int dx = -cells; dx <= cells; dx++)
        for (int dz = -cells; dz <= cells; dz++)
        {
          Vector3 pos = center + new Vector3(dx * GridStep, 0f, dz * GridStep);
          if (TreeNursery.Inside(pos, center))
            candidates.Add(new Candidate { Position = pos });
        }
      // Sorted by distance from the tree, not from the nursery centre.
      return candidates.OrderBy(c => (c.Position - tree.transform.position).sqrMagnitude).ToList();
    }
    // Walks the candidates, yielding whenever the shared search budget runs out, and collects
    // up to `amount` spots into `spots`.
    private static IEnumerator FindSpots(SprotiTree tree, Piece piece, float maxGrowRadius, int amount, System.Func<Vector3, bool> blocked,
      long creator, List<Candidate> candidates, Vector3 areaCenter, float areaRadius, Dictionary<Vector2s, bool> zonesReady, List<Vector3> spots)
    {
      Plant plant = piece.GetComponent<Plant>();
      bool sapling = TreeRegrowth.Saplings.Contains(piece);
      // Minimum distance between two spots of this search.
      float spacing = sapling ? TreeSpacing.Distance(plant, plant) : plant.m_growRadius + ColliderReach;
      // Plants already standing around the area, each with the spacing it demands.
      List<(Vector3 Position, float Spacing)> neighbours = Neighbours(plant, areaCenter, areaRadius + TreeSpacing.SearchRadius(plant, maxGrowRadius));
      int checks = 0;
      for (int i = 0; i < candidates.Count; i++)
      {
        // The clock is polled only every 16th candidate. After resuming, the tree may be gone, and
        // spots found so far stay in the list.
        if (++checks % BudgetCheckEvery == 0 && SearchBudget.Exhausted)
        {
          yield return null;
          if (!tree) yield break;
        }
        Candidate candidate = candidates[i];
        Vector3 pos = candidate.Position;
        Vector3 local = tree.transform.InverseTransformPoint(pos);
        // The house path and chest checks work in the tree's local space.
        bool blockedSpot = SprotiHouse.OnPath(local, plant.m_growRadius) || SprotiHouse.NearChest(local, plant.m_growRadius)
          || spots.Any(s => Utils.DistanceXZ(s, pos) < spacing);
        // Neighbours were gathered once, when the search started. Spots chosen during this search
        // are checked separately, through the spots list.
        if (!blockedSpot && neighbours.Exists(n => Utils.DistanceXZ(n.Position, pos) < n.Spacing))
          blockedSpot = true;
        if (!blockedSpot)
        {
          // The ground is judged once per candidate and the verdict kept in the list.
          if (candidate.GroundUsable is null)
          {
            Heightmap groundMap = Heightmap.FindHeightmap(pos);
            // Starts false so any failed condition sticks. An unloaded or blocked spot is then
            // skipped for the rest of the pass, not asked again.
            candidate.GroundUsable = false;
            if (groundMap
              && (!plant.m_needCultivatedGround || groundMap.IsCultivated(pos))
              && !blocked(pos) && IsLoaded(pos, zonesReady)
              && ZoneSystem.instance.GetGroundHeight(pos, out float groundHeight))
            {
              // Grid positions carry the area centre's height. From here on the spot, later checks
              // and the planned result use the ground height.
              pos.y = groundHeight;
              candidate.Position = pos;
              candidate.Heightmap = groundMap;
              candidate.GroundUsable = CanPlantOnGround(groundMap, pos, creator, plant.m_needCultivatedGround);
            }
            // Candidate is a struct, so the verdict and the ground-height position survive only if
            // the copy is written back. The list is shared by every kind of the same category in
            // this pass.
            candidates[i] = candidate;
          }
          if (candidate.GroundUsable == true && candidate.Heightmap
            && CanGrowAt(piece, plant, candidate.Heightmap, pos, maxGrowRadius))
          {
            spots.Add(pos);
            if (spots.Count >= amount) break;
            // Saplings continue with the remaining candidates sorted by distance from the spot
            // just found.
            if (sapling)
            {
              // Remaining candidates are re-sorted by distance from the spot just found, so the
              // next sapling lands close to it. Array.Sort reorders parked in step with its reach
              // keys. From here on, verdicts are stored in this new list only, and the list passed
              // in keeps its order.
              var parked = candidates.GetRange(i + 1, candidates.Count - i - 1).ToArray();
              float[] reach = new float[parked.Length];
              for (int j = 0; j < parked.Length; j++) reach[j] = Utils.DistanceXZ(parked[j].Position, pos);
              System.Array.Sort(reach, parked);
              candidates = new List<Candidate>(parked);
              // The loop's i++ brings this to 0.
              i = -1; // restarts at the nearest remaining spot
            }
          }
        }
      }
    }
    // A spot counts as loaded only inside the active area and in a zone that is ready;
    // readiness is cached per zone.
    private static bool IsLoaded(Vector3 pos, Dictionary<Vector2s, bool> zonesReady)
    {
      if (ZNetScene.instance.OutsideActiveArea(pos)) return false;
      Vector2s zone = ZoneSystem.GetZone(pos);
      if (!zonesReady.TryGetValue(zone, out bool ready)) zonesReady[zone] = ready = ZNetScene.instance.IsAreaReady(pos);
      return ready;
    }
    private static List<(Vector3 Position, float Spacing)> Neighbours(Plant plant, Vector3 center, float radius)
    {
      var others = new HashSet<Plant>();
      int count = Overlap(center, radius);
      for (int i = 0; i < count; i++)
      {
        Plant other = s_hits[i].GetComponent<Plant>();
        if (other) others.Add(other);
      }
      // The set collapses a plant with several colliders into one entry.
      return others.Select(other => (other.transform.position, TreeSpacing.Distance(plant, other))).ToList();
    }
    // ---- planting ----
    private static bool ClimateFits(Plant plant, Heightmap heightmap, Vector3 pos)
    {
      Heightmap.Biome biome = heightmap.GetBiome(pos);
      // Biomes are bit flags. The plant must list the spot's biome.
      if ((biome & plant.m_biome) == 0) return false;
      // Ash Lands heat, and Deep North or Mountain cold, are excused inside a shield generator.
      if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(pos)) return false;
      if (!plant.m_tolerateCold
        && biome is Heightmap.Biome.DeepNorth or Heightmap.Biome.Mountain
        && !ShieldGenerator.IsInsideShield(pos)) return false;
      return true;
    }
    public static bool CreatorHasWardAccess(long creator, Vector3 pos)
    {
      bool underWard = false;
      foreach (PrivateArea ward in PrivateArea.m_allAreas)
      {
        if (!ward.IsEnabled() || !ward.IsInside(pos, 0f)) continue;
        // The first enabled ward that owns or permits the creator grants access, whatever other
        // wards cover the spot. A creator of 0 never gets access from a ward. With no enabled ward
        // over the spot, access is granted.
        if (creator != 0L && (ward.m_piece.GetCreator() == creator || ward.IsPermitted(creator))) return true;
        underWard = true; // a ward the creator has no access to
      }
      return !underWard;
    }
    // Every sample on a ring around the spot must be cultivated too.
    private static bool CultivatedAround(Vector3 pos)
    {
      for (int i = 0; i < EdgeSamples; i++)
      {
        // 8 samples, 45° apart, 0.5 from the spot.
        float angle = i * 2f * Mathf.PI / EdgeSamples;
        Vector3 sample = pos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * EdgePadding;
        Heightmap heightmap = Heightmap.FindHeightmap(sample);
        if (!heightmap || !heightmap.IsCultivated(sample)) return false;
      }
      return true;
    }
    private static bool CanPlantAt(Piece piece, Plant plant, Vector3 pos, float maxGrowRadius, long creator)
    {
      Heightmap heightmap = Heightmap.FindHeightmap(pos);
      return SprotiTree.IsLoaded(pos) && CanPlantOnGround(heightmap, pos, creator, plant.m_needCultivatedGround)
        && CanGrowAt(piece, plant, heightmap, pos, maxGrowRadius);
    }
    // Ground checks: cultivation, no-build locations, wards, roofs and solid rock.
    private static bool CanPlantOnGround(Heightmap heightmap, Vector3 pos, long creator, bool needsCultivated) =>
      heightmap && (!needsCultivated || heightmap.IsCultivated(pos) && CultivatedAround(pos))
      && !Location.IsInsideNoBuildLocation(pos) && CreatorHasWardAccess(creator, pos)
      && !Physics.Raycast(pos, Vector3.up, RoofHeight, RoofMask)
      && !InsideSolid(pos);
    // How far above a spot it searches for a roof.
    private const float RoofHeight = 100f;
    // Inset from the ground before solid rock is searched for.
    private const float SolidClearance = 0.2f;
    private static int s_rockMask;
    private static int RockMask => s_rockMask != 0 ? s_rockMask
      : (s_rockMask = LayerMask.GetMask("Default", "static_solid"));
    // Whether rock lies over the ground point, cast down from high above.
    internal static bool InsideSolid(Vector3 ground)
      => Physics.Raycast(ground + Vector3.up * RoofHeight, Vector3.down,
        RoofHeight - SolidClearance, RockMask);
    // Whether a sapling may replace the stump: nothing but the stump overhead, and room to grow
    // ignoring the stump itself.
    internal static bool CanRegrowAt(Piece sapling, Vector3 pos, Transform stump)
    {
      Heightmap heightmap = Heightmap.FindHeightmap(pos);
      // Roof hits on the stump's own colliders are allowed. Anything else overhead refuses the
      // spot.
      if (!heightmap || Physics.RaycastAll(pos, Vector3.up, RoofHeight, RoofMask)
          .Any(hit => !hit.collider.transform.IsChildOf(stump))) return false;
      float maxGrowRadius = TreeRegrowth.Saplings.Max(p => p.GetComponent<Plant>().m_growRadius);
      return CanGrowAt(sapling, sapling.GetComponent<Plant>(), heightmap, pos, maxGrowRadius, stump);
    }
    // The piece's biome and water restrictions, the plant's climate and its grow space.
    private static bool CanGrowAt(Piece piece, Plant plant, Heightmap heightmap, Vector3 pos, float maxGrowRadius, Transform ignore = null)
    {
      WaterVolume volume = null;
      if (piece.m_onlyInBiome != 0
        && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == 0) return false;
      return !(piece.m_noInWater && Floating.IsUnderWater(pos, ref volume))
        && ClimateFits(plant, heightmap, pos) && HaveGrowSpace(plant, pos, maxGrowRadius, ignore);
    }
    // Nothing but unhealthy plants within the grow radius, and no plant closer than its spacing
    // within the wider search radius. Colliders under `ignore` are skipped.
    private static bool HaveGrowSpace(Plant plant, Vector3 pos, float maxGrowRadius, Transform ignore = null)
    {
      int count = Overlap(pos, plant.m_growRadius);
      for (int i = 0; i < count; i++)
      {
        Collider collider = s_hits[i];
        if (ignore && collider.transform.IsChildOf(ignore)) continue;
        Plant other = collider.GetComponent<Plant>();
        // Any non-plant collider in the grow radius blocks. Among plants, only ones that are not
        // healthy are tolerated.
        if (!other || other.GetStatus() == Plant.Status.Healthy) return false;
      }
      // For stump regrowth, the spacing is the grow radius plus reach, measured in 3D. Otherwise
      // TreeSpacing governs, measured on the ground plane. In this wider pass, non-plant colliders
      // are ignored.
      float reach = ignore ? maxGrowRadius + ColliderReach : TreeSpacing.SearchRadius(plant, maxGrowRadius);
      count = Overlap(pos, reach);
      for (int i = 0; i < count; i++)
      {
        Collider collider = s_hits[i];
        if (ignore && collider.transform.IsChildOf(ignore)) continue;
        Plant other = collider.GetComponent<Plant>();
        float minDistance = other && !ignore ? TreeSpacing.Distance(plant, other)
          : other ? other.m_growRadius + ColliderReach : 0f;
        if (other)
        {
          bool close = ignore ? Vector3.Distance(other.transform.position, pos) < minDistance
            : Utils.DistanceXZ(other.transform.position, pos) < minDistance;
          if (close) return false;
        }
      }
      return true;
    }
    public enum Result
    {
      Planted,
      SpotTaken,
      NoMaterial,
    }
    // Re-checks the spot at the moment of planting, spends the material and places the piece.
    public static Result PlantAt(SprotiTree tree, Container input, Piece piece, Vector3 spot)
    {
      Inventory inventory = input.GetInventory();
      Piece.Requirement req = Material(piece);
      ItemDrop.ItemData slot = MaterialSlot(inventory, piece);
      if (slot == null) return Result.NoMaterial;
      float maxGrowRadius = PlantablePieces().Max(p => p.GetComponent<Plant>().m_growRadius);
      Piece treePiece = tree.GetComponent<Piece>();
      TreeNursery nursery = tree.GetComponent<TreeNursery>();
      // Saplings must land inside the nursery, crops within the tree's radius.
      if (!(TreeRegrowth.Saplings.Contains(piece) ? nursery.Contains(spot)
        : Utils.DistanceXZ(spot, tree.transform.position) <= tree.Radius)
        || !CanPlantAt(piece, piece.GetComponent<Plant>(), spot, maxGrowRadius, treePiece.GetCreator()))
        return Result.SpotTaken;
      // Material is spent only after the spot passes its re-check, so a taken spot costs nothing.
      inventory.RemoveItem(slot, req.m_amount);
      // A random rotation around the vertical axis.
      Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
      var piecePlanted = Object.Instantiate(piece.gameObject, spot, rotation);
      // The ZDO is written too, so the planted piece keeps the creator beyond this local object.
      CopyCreator(treePiece, piecePlanted.GetComponent<Piece>());
      WearNTear wnt = piecePlanted.GetComponent<WearNTear>();
      if (wnt) wnt.OnPlaced();
      foreach (IPlaced placed in piecePlanted.GetComponents<IPlaced>()) placed.OnPlaced();
      piece.m_placeEffect.Create(spot, rotation, piecePlanted.transform);
      return Result.Planted;
    }
    // Gives the planted piece the tree's creator.
    private static void CopyCreator(Piece tree, Piece plant)
    {
      // Without a creator on the tree, the planted piece keeps its own.
      if (!tree || !plant || tree.GetCreator() == 0L) return;
      plant.m_creator = tree.GetCreator();
      plant.m_creatorPlatformUserIDIndex = tree.GetCreatorPlatformUserIdIndex();
      ZDO zdo = plant.m_nview.GetZDO();
      zdo.Set(ZDOVars.s_creator, plant.m_creator);
      zdo.Set(ZDOVars.s_creatorIndex, plant.m_creatorPlatformUserIDIndex);
    }
}
}
