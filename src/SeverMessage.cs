/*
 * Carries one dismemberment event between LabFusion players. SeverData holds an entity id, a
 * muscle name, three floats and two flags, and SeverMessage decodes incoming data and hands it to
 * FusionSync.Receive.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace GorePlus;

public class SeverData : INetSerializable
{
    public ushort EntityId;
    public string Muscle;
    public float X, Y, Z;
    public bool Explode;
    public bool Organic;

    /// <summary>
    /// The same ref calls both write and fill the fields, so sender and receiver must keep this
    /// exact field order.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref EntityId);
        serializer.SerializeValue(ref Muscle);
        serializer.SerializeValue(ref X);
        serializer.SerializeValue(ref Y);
        serializer.SerializeValue(ref Z);
        serializer.SerializeValue(ref Explode);
        serializer.SerializeValue(ref Organic);
    }
}

/// <summary>Dismemberment synced over LabFusion; received data is handed to FusionSync.</summary>
public class SeverMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // A decoding or Receive failure is logged and dropped rather than propagated.
        try { FusionSync.Receive(received.ReadData<SeverData>()); }
        catch (System.Exception e) { Core.Log.Warning("Fusion receive failed: " + e.Message); }
    }
}
