// Stand-in for the library's piece manager: puts custom pieces into the game's tool piece tables.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// <summary>Set by the library's Awake.</summary>
        public static PieceManager Instance { get; internal set; }

        /// <summary>
        /// Adds the piece's prefab to the prefabs (<see cref="PrefabManager.AddPrefab"/>) and the prefab to the
        /// piece table its config names, now if the game's tables exist and again whenever they are made anew.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                s_log.LogWarning("A custom piece without a prefab or a Piece is not added.");
                return false;
            }
            if (_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                s_log.LogWarning($"A custom piece named {customPiece.PiecePrefab.name} is already added.");
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            RegisterInPieceTables();
            return true;
        }

        /// <summary>Puts every custom piece into the piece tables it names, where it is not there yet.</summary>
        internal void RegisterInPieceTables()
        {
            foreach (CustomPiece piece in _pieces)
            {
                if (piece.PiecePrefab == null)
                    continue;
                foreach (PieceTable table in FindTables(piece.PieceTable))
                {
                    if (!table.m_pieces.Contains(piece.PiecePrefab))
                        table.m_pieces.Add(piece.PiecePrefab);
                }
            }
        }

        /// <summary>
        /// Every piece table named <paramref name="name"/>: in the game's prefabs, the local player's, and the
        /// live ones.
        /// </summary>
        private static List<PieceTable> FindTables(string name)
        {
            var tables = new List<PieceTable>();
            if (string.IsNullOrEmpty(name))
                return tables;
            var candidates = new List<PieceTable>();
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (GameObject prefab in scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs))
                {
                    if (prefab != null)
                        candidates.AddRange(prefab.GetComponentsInChildren<PieceTable>(true));
                }
            }
            if (Player.m_localPlayer != null && Player.m_localPlayer.m_buildPieces != null)
                candidates.Add(Player.m_localPlayer.m_buildPieces);
            candidates.AddRange(UnityEngine.Object.FindObjectsByType<PieceTable>(FindObjectsSortMode.None));
            foreach (PieceTable table in candidates)
            {
                if (table != null && table.name == name && !tables.Contains(table))
                    tables.Add(table);
            }
            return tables;
        }
    }
}
