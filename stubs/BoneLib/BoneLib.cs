// Stand-in for BoneLib, the modding library: the local player, the game's hooks (level loaded,
// player death and resurrection) and the crate spawn helper.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }

    public struct LevelInfo
    {
        public string title;
        public string barcode;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnPlayerDeath;
        public static event Action OnPlayerResurrected;

        // Raised by the game.
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void RaisePlayerDeath() => OnPlayerDeath?.Invoke();
        public static void RaisePlayerResurrected() => OnPlayerResurrected?.Invoke();
    }

    public static class HelperMethods
    {
        public static bool Loading { get; set; }

        public static bool IsLoading() => Loading;

        // Spawns the crate of that barcode at the position and hands the object to spawnAction.
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale,
            bool ignorePolicy, Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(barcode) };
            AssetSpawner.Register(spawnable);
            AssetSpawner.Spawn(spawnable, position, rotation, scale, null, ignorePolicy, null, spawnAction, despawnAction);
        }
    }
}
