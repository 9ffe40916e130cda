// Stand-in for R2API's networking module (R2API can't be had here). Everything runs on this one machine,
// the host: a sent message is written with NetworkWriter, read back into a new message of its type and
// handed to OnReceived, as a receiving peer would.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Deliver(message, destination);
    }
}

namespace R2API.Networking
{
    using R2API.Networking.Interfaces;

    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => registered.Add(typeof(TMessage));

        internal static void Deliver(INetMessage message, NetworkDestination destination)
        {
            var type = message.GetType();
            if (!registered.Contains(type)) throw new InvalidOperationException("Message type " + type.FullName + " was not registered with NetworkingAPI.");
            var w = new NetworkWriter();
            message.Serialize(w);
            var copy = (INetMessage)Activator.CreateInstance(type);
            copy.Deserialize(new NetworkReader(w.ToArray()));
            copy.OnReceived();
        }
    }
}
