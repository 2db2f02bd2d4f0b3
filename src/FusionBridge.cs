/*
 * Carries severs between LabFusion players when that mod is loaded. FusionBridge checks for the
 * mod and registers GoreModule, and SendSever turns a local cut into a reliable message naming the
 * network entity, the muscle, the direction and two flags. On receipt, FusionSync.Receive finds
 * the same entity by ID and replays the cut through Dismember.SeverByName. Init must run first,
 * since SendSever stays off until registration has succeeded.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using MelonLoader;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace GorePlus;

/// <summary>
/// Optional LabFusion support: when it is loaded, severed limbs sync to other players. Everything that touches
/// Fusion types lives in FusionSync, so nothing of it resolves when Fusion isn't there.
/// </summary>
internal static class FusionBridge
{
    /// <summary>
    /// Becomes true only after module registration completes without an exception.
    /// </summary>
    private static bool _available;

    public static void Init()
    {
        if (!Menu.IsLoaded("LabFusion"))
            return;
        try
        {
            FusionSync.Register();
            _available = true;
            Core.Log.Msg("LabFusion found: severed limbs will sync to other players.");
        }
        catch (System.Exception e)
        {
            Core.Log.Warning("LabFusion sync disabled: " + e.Message);
        }
    }

    public static void SendSever(GameObject npcRoot, string muscleName, Vector3 dir, bool explode, bool organic)
    {
        // Quietly does nothing when Fusion is missing, sync is turned off in Settings, or there is
        // no NPC.
        if (!_available || !Settings.FusionSync.Value || npcRoot == null)
            return;
        try
        {
            FusionSync.Send(npcRoot, muscleName, dir, explode, organic);
        }
        catch (System.Exception e)
        {
            Core.Log.Warning("Fusion send failed: " + e.Message);
        }
    }
}

/// <summary>
/// Kept apart and not inlined so that the Fusion types are only resolved when these methods actually run.
/// </summary>
internal static class FusionSync
{
    /// <summary>
    /// NoInlining stops these bodies from being folded into FusionBridge, so their Fusion types are
    /// only loaded when Init or SendSever actually calls them.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Register() => ModuleManager.RegisterModule<GoreModule>();

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Send(GameObject npcRoot, string muscleName, Vector3 dir, bool explode, bool organic)
    {
        // Sends nothing outside a networked session.
        if (!NetworkInfo.HasServer)
            return;
        // Searches up the hierarchy first, then down, so a child or the root of the NPC both work.
        MarrowEntity entity = npcRoot.GetComponentInParent<MarrowEntity>();
        if (entity == null)
            entity = npcRoot.GetComponentInChildren<MarrowEntity>();
        if (entity == null)
            return;
        // Stops when the entity isn't registered on the network, because there is no ID to send.
        if (!IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity ne) || ne == null)
            return;
        // The direction is sent as three floats. The route goes only to other clients, so the
        // sender doesn't replay its own cut.
        MessageRelay.RelayModule<SeverMessage, SeverData>(
            new SeverData
            {
                EntityId = ne.ID,
                Muscle = muscleName,
                X = dir.x,
                Y = dir.y,
                Z = dir.z,
                Explode = explode,
                Organic = organic,
            },
            CommonMessageRoutes.ReliableToOtherClients);
    }

    public static void Receive(SeverData data)
    {
        // An ID that is no longer registered on this client is ignored.
        NetworkEntity ne = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.EntityId);
        if (ne == null)
            return;
        IMarrowEntityExtender ext = ne.GetExtender<IMarrowEntityExtender>();
        if (ext == null || ext.MarrowEntity == null)
            return;
        // Replays the cut locally by muscle name with the sender's direction and flags.
        Dismember.SeverByName(ext.MarrowEntity.gameObject, data.Muscle,
            new Vector3(data.X, data.Y, data.Z), data.Explode, data.Organic);
    }
}

public class GoreModule : Module
{
    public override string Name => "Gore+";
    public override string Author => "Alex Marlow";
    public override System.Version Version => new System.Version(1, 1, 0);
    public override System.ConsoleColor Color => System.ConsoleColor.Red;

    /// <summary>
    /// Registers the handler for sever messages when Fusion registers this module.
    /// </summary>
    protected override void OnModuleRegistered()
    {
        ModuleMessageManager.RegisterHandler<SeverMessage>();
    }
}
