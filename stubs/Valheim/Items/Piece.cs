// Stand-in for Valheim's Piece, PieceTable and IPlaced: a buildable object with its costs, placement
// rules and creator; a tool's table of pieces with the ones its user may build and the selected one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Level 0 and 1 cost the base amount, each further quality level its own.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_noInWater;
    public bool m_clipGround;
    public bool m_noClipping;
    public bool m_canBeRemoved = true;
    public float m_returnResourceHeightOffset = 1f;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    public long m_creator;
    public int m_creatorPlatformUserIDIndex;
    public bool m_invalidPlacementHeightlight;   // the ghost shows red

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        s_allPieces.Add(this);
        m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        m_creatorPlatformUserIDIndex = m_nview.GetZDO().GetInt(ZDOVars.s_creatorIndex, 0);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_creator;
    public int GetCreatorPlatformUserIdIndex() => m_creatorPlatformUserIDIndex;
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
    /// <summary>
    /// Only stores the flag. Valheim's Piece also recolors the piece's renderers to show invalid
    /// placement.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;

    // Gives back the recoverable costs as item drops; nothing where building is free. A piece built with
    // the no-cost cheat gives back cheated items, one not built by a player a third.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        if (ZoneSystem.instance.GetGlobalKey(FreeBuildKey())) return;
        bool cheated = m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_cheated) && !PlayerProfile.s_bypassCheatChecks;
        Vector3 position = transform.position + Vector3.up * m_returnResourceHeightOffset;
        foreach (Requirement requirement in m_resources)
        {
            if (!requirement.m_resItem || !requirement.m_recover) continue;
            int amount = IsPlacedByPlayer() ? requirement.m_amount : Mathf.Max(1, requirement.m_amount / 3);
            foreach (ItemDrop drop in ItemDrop.DropStacks(requirement.m_resItem.gameObject, amount, () => position))
            {
                drop.m_itemData.m_cheated = cheated;
            }
        }
    }
}

// Components told when their piece has been placed by a player.
public interface IPlaced
{
    void OnPlaced();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public Piece m_selectedPiece;

    // The enabled pieces the user knows, all of them with the no-cost cheat.
    public void UpdateAvailable(HashSet<string> knownRecipes, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && piece.m_enabled && (noPlacementCost || knownRecipes.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
        if (!m_availablePieces.Contains(m_selectedPiece)) m_selectedPiece = m_availablePieces.Count > 0 ? m_availablePieces[0] : null;
    }

    public bool SetSelected(Piece piece)
    {
        if (!m_availablePieces.Contains(piece)) return false;
        m_selectedPiece = piece;
        return true;
    }

    public Piece GetSelectedPiece() => m_selectedPiece;
}
