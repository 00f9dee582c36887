// Stand-in for a custom build piece: a new prefab with the game's Piece component, set up from a PieceConfig.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// Builds an empty prefab named <paramref name="name"/> (see <see cref="PrefabManager.CreateEmptyPrefab"/>)
        /// with a Piece taking the config's name, description and icon. When a prefab of that name exists,
        /// <see cref="PiecePrefab"/> and <see cref="Piece"/> stay null.
        /// </summary>
        public CustomPiece(string name, bool addZNetView, PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig?.PieceTable;
            PiecePrefab = PrefabManager.Instance.CreateEmptyPrefab(name, addZNetView);
            if (PiecePrefab == null)
                return;
            Piece = PiecePrefab.AddComponent<Piece>();
            if (pieceConfig != null)
            {
                Piece.m_name = pieceConfig.Name;
                Piece.m_description = pieceConfig.Description;
                Piece.m_icon = pieceConfig.Icon;
            }
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        /// <summary>The name of the piece table the piece joins.</summary>
        internal string PieceTable { get; }
    }
}
