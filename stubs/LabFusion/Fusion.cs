// Stand-in for LabFusion: networked entities with their marrow extender, modules and their message
// handlers, and a relay that writes each message's real bytes to a loopback outbox instead of a server.
// The host reads the outbox and hands bytes in as messages from another player.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        private readonly List<object> _extenders = new();
        public ushort ID { get; }
        public NetworkEntity(ushort id) { ID = id; }
        public T GetExtender<T>() where T : class => _extenders.Find(e => e is T) as T;
        internal void AddExtender(object extender) => _extenders.Add(extender);
    }

    public interface IMarrowEntityExtender
    {
        MarrowEntity MarrowEntity { get; }

        public static readonly EntityCache Cache = new();
    }

    public sealed class EntityCache
    {
        private readonly Dictionary<MarrowEntity, NetworkEntity> _entities = new();
        public bool TryGet(MarrowEntity key, out NetworkEntity entity) => _entities.TryGetValue(key, out entity);
        internal void Add(MarrowEntity key, NetworkEntity entity) => _entities[key] = entity;
    }

    internal sealed class MarrowEntityExtender : IMarrowEntityExtender
    {
        public MarrowEntity MarrowEntity { get; init; }
    }

    public static class NetworkEntityManager
    {
        public static EntityIdManager IDManager { get; } = new();
    }

    public sealed class EntityIdManager
    {
        public EntityRegistry RegisteredEntities { get; } = new();

        /// <summary>Fusion's part: the entity is networked under this ID, with its marrow extender.</summary>
        public NetworkEntity RegisterEntity(ushort id, MarrowEntity marrowEntity)
        {
            var entity = new NetworkEntity(id);
            entity.AddExtender(new MarrowEntityExtender { MarrowEntity = marrowEntity });
            RegisteredEntities.Add(entity);
            IMarrowEntityExtender.Cache.Add(marrowEntity, entity);
            return entity;
        }
    }

    public sealed class EntityRegistry
    {
        private readonly Dictionary<ushort, NetworkEntity> _byId = new();
        public NetworkEntity GetEntity(ushort id) => _byId.TryGetValue(id, out NetworkEntity e) ? e : null;
        internal void Add(NetworkEntity entity) => _byId[entity.ID] = entity;
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref ushort value);
        void SerializeValue(ref string value);
        void SerializeValue(ref float value);
        void SerializeValue(ref bool value);
    }

    internal sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _w;
        public NetWriter() { _w = new BinaryWriter(_stream); }
        public byte[] ToArray() { _w.Flush(); return _stream.ToArray(); }
        public void SerializeValue(ref ushort value) => _w.Write(value);
        public void SerializeValue(ref string value) { _w.Write(value != null); if (value != null) _w.Write(value); }
        public void SerializeValue(ref float value) => _w.Write(value);
        public void SerializeValue(ref bool value) => _w.Write(value);
    }

    internal sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _r;
        public NetReader(byte[] bytes) { _r = new BinaryReader(new MemoryStream(bytes)); }
        public void SerializeValue(ref ushort value) => value = _r.ReadUInt16();
        public void SerializeValue(ref string value) => value = _r.ReadBoolean() ? _r.ReadString() : null;
        public void SerializeValue(ref float value) => value = _r.ReadSingle();
        public void SerializeValue(ref bool value) => value = _r.ReadBoolean();
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>Whether a networked session runs; the host sets it.</summary>
        public static bool HasServer { get; set; }
    }

    public enum RelayType { ToOtherClients }
    public enum NetworkChannel { Reliable, Unreliable }

    public readonly record struct MessageRoute(RelayType Type, NetworkChannel Channel);

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new(RelayType.ToOtherClients, NetworkChannel.Reliable);
    }

    /// <summary>A message as it left this player: its handler's type name, its bytes and its route.</summary>
    public sealed record RelayedMessage(string Handler, byte[] Bytes, MessageRoute Route);

    public static class MessageRelay
    {
        /// <summary>The loopback that stands where the server would be.</summary>
        public static readonly List<RelayedMessage> Outbox = new();

        /// <summary>
        /// Nothing is sent anywhere: the route is only kept with the stored bytes, so its relay
        /// type and channel change nothing here.
        /// </summary>
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetWriter();
            data.Serialize(writer);
            Outbox.Add(new RelayedMessage(typeof(TMessage).FullName, writer.ToArray(), route));
        }
    }

    public sealed class ReceivedMessage
    {
        private readonly byte[] _bytes;
        internal ReceivedMessage(byte[] bytes) { _bytes = bytes; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(_bytes));
            return data;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
        protected virtual void OnModuleRegistered() { }
        internal void Registered() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        private static readonly List<Module> _modules = new();

        public static void RegisterModule<T>() where T : Module, new()
        {
            var module = new T();
            _modules.Add(module);
            Console.WriteLine($"[LabFusion] Module {module.Name} v{module.Version} by {module.Author} registered");
            module.Registered();
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(Network.ReceivedMessage received);
        internal void Handle(Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> _handlers = new();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => _handlers[typeof(T).FullName] = new T();

        /// <summary>Hands bytes in as a message from another player; an unregistered handler drops it.</summary>
        public static void Receive(string handler, byte[] bytes)
        {
            if (_handlers.TryGetValue(handler, out ModuleMessageHandler h)) h.Handle(new Network.ReceivedMessage(bytes));
        }
    }
}
