/*
 * Keeps one minimap pin in step with a piece that the local player built. Update adds the pin when
 * the piece should show, moves it only for moving pins, and drops it when the conditions fail or
 * the minimap instance changes. Remove clears the pin and the stored map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sproti
{
    internal class SprotiMap
    {
        internal const string SprotiIcon = "Sproti.map_icon.png";
        internal const string TreeIcon = "Sproti.map_icon_tree.png";
        internal const string NurseryIcon = "Sproti.map_icon_nursery.png";

        /// <summary>
        /// Sprites are shared by all instances and keyed by resource name, so each icon is loaded
        /// once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

        private readonly string m_icon;
        private readonly bool m_moves;

        private Minimap m_map;
        private Minimap.PinData m_pin;

        internal SprotiMap(string icon, bool moves)
        {
            m_icon = icon;
            m_moves = moves;
        }

        internal void Update(Piece builtBy, Vector3 position)
        {
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            // The pin shows only if the local player built the piece and the minimap exists, has
            // generated, and has its icon-type list.
            bool show = builtBy && player && map && map.m_hasGenerated && map.m_visibleIconTypes != null
                && builtBy.GetCreator() == player.GetPlayerID();
            if (!show)
            {
                Remove();
                return;
            }

            // The minimap was replaced, so the old pin is taken off the old map before a new one
            // is added.
            if (m_map != map)
            {
                Remove();
            }

            m_map = map;
            if (m_pin == null)
            {
                // A cached sprite that Unity has destroyed counts as missing and is loaded again.
                if (!s_icons.TryGetValue(m_icon, out Sprite icon) || !icon)
                {
                    s_icons[m_icon] = icon = Sproti.LoadSprite(m_icon, 100f);
                }

                m_pin = map.AddPin(position, Minimap.PinType.None, "", false, false);
                m_pin.m_icon = icon;
            } else if (!m_moves || m_pin.m_pos == position)
            {
                return;
            }

            // Reached after a pin is created, or when a moving pin changed position; the flag asks
            // the map to redraw its pins.
            m_pin.m_pos = position;
            map.m_pinUpdateRequired = true;
        }

        /// <summary>
        /// Can be called repeatedly; it does nothing once the pin is gone.
        /// </summary>
        internal void Remove()
        {
            if (m_map && m_pin != null)
            {
                m_map.RemovePin(m_pin);
            }

            m_map = null;
            m_pin = null;
        }
    }
}
