// Stand-in for Jötunn (Jotunn): not the real library. Pieces are kept in a list (the hammer table
// the host shows), their prefabs become findable by name, and the prefab and config-sync events
// are raised by the host.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string Category { get; }
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Category = pieceConfig.Category;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnPrefabsRegistered;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public void AddPrefab(GameObject prefab) => prefabs[prefab.name] = prefab;
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
        /// <summary>Host: the game has registered its prefabs.</summary>
        public static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        /// <summary>Every piece added, in order: the hammer's table.</summary>
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        public bool AddPiece(CustomPiece customPiece)
        {
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        /// <summary>Host: the server's configuration has arrived.</summary>
        public static void RaiseConfigurationSynchronized() =>
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
    }
}

namespace Jotunn.Utils
{
    // Imported by EvdaRen but not called: one empty type so that the namespace exists.
    public static class AssetUtils { }
}
