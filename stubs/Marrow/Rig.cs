// Stand-in for the game's Marrow library (Il2CppSLZ.Marrow): the player rig, hands, inventory
// slots, damage receivers and NPC brains, at the level the mods use them.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head;
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public string AvatarTitle { get; private set; } = "";

        // Gives the rig the avatar of that crate.
        public void SwapAvatarCrate(Barcode barcode, bool commitToPrefs = false, Action<bool> callback = null)
        {
            AvatarCrate crate = null;
            bool ok = AssetWarehouse.Instance != null && AssetWarehouse.Instance.TryGetCrate(barcode, out crate);
            if (ok)
            {
                AvatarTitle = crate.Title;
                Console.WriteLine($"[Game] {name} now wears avatar {AvatarTitle}");
            }
            else Console.WriteLine($"[Game] no avatar crate {barcode?.ID}");
            callback?.Invoke(ok);
        }
    }

    public interface IGrippable
    {
        GameObject GetHostGameObject();
    }

    public class InventorySlotReceiver : MonoBehaviour
    {
        private sealed class Host : IGrippable
        {
            public GameObject Go;
            public GameObject GetHostGameObject() => Go;
        }

        private Host _host;

        // What the slot holds; null when empty or when the held object is gone.
        public IGrippable GetHost() => _host != null && _host.Go ? _host : null;

        public bool InsertInSlot(GameObject go)
        {
            if (GetHost() != null || !go) return false;
            _host = new Host { Go = go };
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            return true;
        }
    }

    public class BaseController : MonoBehaviour
    {
        public void Haptic(float amplitude) => Console.WriteLine($"[Game] haptic {name} {amplitude:0.00}");
    }

    public class Hand : MonoBehaviour
    {
        public Transform palmPositionTransform;
        public BaseController Controller;
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart
        {
            Head, Neck, Chest, UpperSpine, Pelvis,
            ArmUpperLf, ArmLowerLf, HandLf,
            ArmUpperRt, ArmLowerRt, HandRt,
            LegUpperLf, LegLowerLf, FootLf,
            LegUpperRt, LegLowerRt, FootRt,
        }

        public BodyPart bodyPart;

        /// <summary>
        /// Only prints the hit and no health is lost, unlike the game's receiver, which applies the
        /// damage to the player.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            Console.WriteLine($"[Game] {bodyPart} took {attack.damage:0.##} {attack.attackType} damage");
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public Il2CppSLZ.Marrow.Data.AttackType attackType;
        public Collider collider;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt, Slicing, Explosive, Fire, Electric, Stabbing }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { }
}

namespace Il2Cpp
{
    // Stand-in for the game's own NPC tracker.
    public class NPC_Tracker : MonoBehaviour
    {
        private System.Collections.Generic.List<GameObject> spawnedGoList = new();
        public void Track(GameObject npc) => spawnedGoList.Add(npc);
    }
}
