/*
 * Exercises the module over a Fusion lobby. The first test drives a scripted game run and searches
 * its printed output. It checks that the module registers and loads its message handlers, that
 * player info is relayed, and that the kit spawns over the network. The second test sets Fusion's
 * static player managers and server flags by hand. It then delivers one serialized player-info
 * message and checks that Teams reads faction and class from it only while a server exists.
 */
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Xunit;

namespace Examination.Tests;

public class LobbyTests
{
    [Fact]
    public void TheModuleRelaysPlayerInfoAndTheKitSpawnsThroughTheLobby()
    {
        // The script hosts as Me, adds peer 1 as Ann and receives her info claiming ID 9, faction
        // 2 and class medic. It then appends the ClassTests.Pick lines, and ClassTests.Kit is
        // passed as the run's setup. The final wait leaves time for the relay and the spawn to
        // show up in the output.
        var run = GameRun.Play("lobby host 50 Me\npeer 1 77 Ann 3 3\nrecv 1 ExamPlayerInfoMessage 9 2 medic \"\" \"\"\n" +
            ClassTests.Pick + "wait 1.5\n", ClassTests.Kit);
        Assert.Contains("[Fusion] registered module Examination 1.0.0", run.Output);
        foreach (var h in new[] { "Toc", "PlayerInfo", "Medical", "Ost" })
            Assert.Contains($"[Fusion] loaded handler Exam{h}Message", run.Output);
        // The relayed fields are pipe-joined and carry the sender's peer ID 1 instead of the 9
        // that Ann claimed. Her two empty strings stay empty.
        Assert.Contains("[Fusion] -> other clients: ExamPlayerInfoMessage 1|2|medic||", run.Output);
        // The host's own info goes out as ID 0, faction 0, and is Alive at 74 BPM.
        Assert.Contains("[Fusion] -> other clients: ExamPlayerInfoMessage 0|0|rifleman|Alive|74 BPM", run.Output);
        Assert.Contains("[Fusion] spawn of Kit.Spawnable.Rifle sent to the lobby", run.Output);
        Assert.Contains("AK Rifle spawned (networked).", run.Output);
    }

    [Fact]
    public void APeersPlayerInfoGivesItsRigTheFactionAndClassThatTeamsReports()
    {
        // Everything set here is static, so the finally block clears both managers and both flags
        // for later tests.
        FusionSync.Init();
        var rig = new GameObject("Ann").AddComponent<RigManager>();
        var ann = new NetworkPlayer { SmallID = 7, Username = "Ann" };
        ann.RigRefs.RigManager = rig;
        NetworkPlayerManager.Add(ann);
        PlayerIDManager.Add(new PlayerID(7, "77"));
        NetworkInfo.HasServer = NetworkInfo.IsHost = true;
        try
        {
            // Ann claims small ID 9; the host files her info under the sender's ID.
            var w = new NetWriter();
            new ExamPlayerInfoData { PlayerId = 9, Faction = 2, ClassId = "medic", MedicalState = "", Vitals = "" }.Serialize(w);
            // The message is delivered as coming from small ID 7, though its payload claims 9. The
            // rig lookups below pass only because the sender's ID is used.
            ModuleMessageManager.Deliver("ExamPlayerInfoMessage", 7, new NetReader(w.ToArray()));
            // Faction 2 on the wire is expected to read back as Faction.Menlo.
            Assert.Equal(Faction.Menlo, Teams.FactionOfNpc(rig.gameObject));
            Assert.Equal("medic", Teams.ClassOfNpc(rig.gameObject));
            // The same rig loses its faction and class once no server is present.
            NetworkInfo.HasServer = false;
            Assert.Equal(Faction.None, Teams.FactionOfNpc(rig.gameObject));
            Assert.Null(Teams.ClassOfNpc(rig.gameObject));
        }
        finally { NetworkInfo.HasServer = NetworkInfo.IsHost = false; NetworkPlayerManager.Clear(); PlayerIDManager.Clear(); }
    }
}
