// Stand-in for Rewired's ReInput.PlayerHelper (the plug-in can't be had here): players 0 to 3
// ("Player0".."Player3", shown as "Player 1".."Player 4") and the system player (id 9999999, "SYSTEM").
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Rewired
{
    public static partial class ReInput
    {
        public sealed class PlayerHelper
        {
            /// <summary>
            /// Four players with fixed ids and names are built here. Rewired builds its players
            /// from the Input Manager's settings.
            /// </summary>
            private const int PlayerCount = 4;

            private readonly Player[] m_players = new Player[PlayerCount];
            private readonly Player m_systemPlayer;

            internal PlayerHelper()
            {
                for (int i = 0; i < PlayerCount; ++i)
                {
                    m_players[i] = new Player(i, "Player" + i, "Player " + (i + 1));
                }
                m_systemPlayer = new Player(Player.SystemPlayerId, "SYSTEM", "System");
            }

            public Player GetPlayer(int playerId)
            {
                if (playerId == Player.SystemPlayerId)
                {
                    return m_systemPlayer;
                }
                if (playerId < 0 || playerId >= PlayerCount)
                {
                    Debug.LogError("Rewired: no player with id " + playerId + ".");
                    return null;
                }
                return m_players[playerId];
            }

            public Player GetSystemPlayer()
            {
                return m_systemPlayer;
            }

            // The system player, when included, comes first, as in Rewired's AllPlayers.
            public IList<Player> GetPlayers(bool includeSystemPlayer)
            {
                List<Player> players = new List<Player>();
                if (includeSystemPlayer)
                {
                    players.Add(m_systemPlayer);
                }
                players.AddRange(m_players);
                return new ReadOnlyCollection<Player>(players);
            }
        }
    }
}
