/*
 * Tests the multiplayer path: a local blade sever on the NPC is sent once over the reliable route
 * to other clients, and receiving it cuts the same limb with matching velocity and pieces and
 * sends nothing back. Other tests check that nothing is sent without a server or with FusionSync
 * off, and that a sever naming an unregistered entity is dropped without any log output. Session
 * runs before each test and registers the NPC under ID 7. Any message naming another ID has no
 * target.
 */
using Example;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using UnityEngine;
using Xunit;

namespace GorePlus.Tests;

public class FusionTests
{
    /// <summary>A fresh scene in a session, its NPC networked under ID 7 (Fusion's part).</summary>
    static void Session()
    {
        Host.NewScene();
        NetworkInfo.HasServer = true;
        NetworkEntityManager.IDManager.RegisterEntity(7, Game.Npc.GetComponent<MarrowEntity>());
    }

    [Fact]
    public void J16_LocalSeverIsRelayedAndSeversTheOtherCopyWithoutSendingAgain()
    {
        Session();
        // The direction is taken before the hit moves the limb. The received limb must later fly
        // along it at 2.5 units per second.
        Vector3 dir = (Body.M("Elbow_L").transform.position - Game.Camera.transform.position).normalized;
        Host.Hit("Elbow_L", AttackType.Blade, 2f);
        RelayedMessage sent = Assert.Single(MessageRelay.Outbox);
        // A second Session gives a fresh scene whose elbow is whole, so only the received message
        // can cut it.
        Session();

        ModuleMessageManager.Receive(sent.Handler, sent.Bytes);

        Assert.Equal(CommonMessageRoutes.ReliableToOtherClients, sent.Route);
        Assert.True(Body.Cut("Elbow_L"));
        Assert.True((Body.M("Elbow_L").transform.GetComponent<Rigidbody>().velocity - dir * 2.5f).magnitude < 0.001f);
        Assert.Contains("GorePlus_Limb", Body.Kids("Elbow_L")); // not exploded
        Assert.Contains("GorePlus_Cap", Body.Kids("Elbow_L")); // organic
        // An empty outbox after receipt shows the receiving side applies the sever without
        // relaying it again.
        Assert.Empty(MessageRelay.Outbox);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void NothingIsSentWithoutAServerOrWithFusionSyncOff(bool server, bool sync)
    {
        Session();
        (NetworkInfo.HasServer, Settings.FusionSync.Value) = (server, sync);
        Host.Hit("Elbow_L", AttackType.Blade, 2f);
        Assert.True(Body.Cut("Elbow_L"));
        Assert.Empty(MessageRelay.Outbox);
    }

    [Fact]
    public void ASeverForAnUnknownIdIsDropped()
    {
        Session();
        // ID 999 is never registered; only 7 is. RelayModule is used here just to produce real
        // message bytes.
        MessageRelay.RelayModule<SeverMessage, SeverData>(new SeverData { EntityId = 999, Muscle = "Elbow_L", Organic = true },
            CommonMessageRoutes.ReliableToOtherClients);
        RelayedMessage m = MessageRelay.Outbox[0];

        string log = Host.Log(() => ModuleMessageManager.Receive(m.Handler, m.Bytes));

        Assert.False(Body.Cut("Elbow_L"));
        // An empty log means the unknown ID is ignored silently, not reported.
        Assert.Equal("", log);
    }
}
