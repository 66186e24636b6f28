// The stand-in game's commands for the player's body: hands, hits, death and resurrection.
using System;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

static partial class Game
{
    // hand left|right X Y Z: places that hand's palm in the world.
    [Command("hand")]
    static void HandCommand(string[] a)
    {
        var hand = a[0] == "left" ? Player.LeftHand : a[0] == "right" ? Player.RightHand : throw new ArgumentException("hand left|right X Y Z");
        hand.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
    }

    // hit BODYPART DAMAGE [TYPE [ATTACKER]]: an attack on that body part of the player.
    [Command("hit")]
    static void Hit(string[] a)
    {
        var part = Enum.Parse<PlayerDamageReceiver.BodyPart>(a[0], true);
        var receiver = _rig.GetComponentsInChildren<PlayerDamageReceiver>(true).First(r => r.bodyPart == part);
        var attack = new Attack { damage = F(a[1]), attackType = a.Length > 2 ? Enum.Parse<AttackType>(a[2], true) : AttackType.Piercing };
        GameObject attacker = null;
        if (a.Length > 3)
        {
            attacker = new GameObject(a[3]);
            attack.collider = attacker.AddComponent<Collider>();
        }
        receiver.ReceiveAttack(attack);
        if (attacker) UnityEngine.Object.Destroy(attacker);
    }

    [Command("die")]
    static void Die(string[] a)
    {
        Console.WriteLine("[Game] the player died");
        Hooking.RaisePlayerDeath();
    }

    [Command("resurrect")]
    static void Resurrect(string[] a)
    {
        Console.WriteLine("[Game] the player is resurrected");
        Hooking.RaisePlayerResurrected();
    }
}
