// Stand-in for R2API: stat hooks applied in RecalculateStats, buffs handed to the game's catalog, and net messages serialized and delivered in process.
using System;
using System.Collections.Generic;
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float damageMultAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, attackSpeedReductionMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        private static StatHookEventHandler handlers;

        // The game's stat hook is taken on the first subscriber.
        public static event StatHookEventHandler GetStatCoefficients
        {
            add
            {
                if (handlers == null) On.RoR2.CharacterBody.RecalculateStats += RecalculateStats;
                handlers += value;
            }
            remove => handlers -= value;
        }

        private static void RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            var args = new StatHookEventArgs();
            handlers?.Invoke(self, args);
            self.damage *= 1f + args.damageMultAdd;
            self.moveSpeed *= (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd);
            self.attackSpeed /= 1f + args.attackSpeedReductionMultAdd;
        }
    }

    public static class ContentAddition
    {
        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (!buffDef || BuffCatalog.modBuffDefs.Contains(buffDef)) return false;
            BuffCatalog.modBuffDefs.Add(buffDef);
            return true;
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static bool RegisterMessageType<T>() where T : INetMessage, new() => messageTypes.Add(typeof(T));
    }
}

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
        // One process plays both sides: the message is written out, read back into a fresh copy, and that copy is received
        // as the host for Server (NetworkServer.active while it runs) and as it stands for Clients.
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.messageTypes.Contains(message.GetType()))
                throw new InvalidOperationException(message.GetType().Name + " is not a registered message type.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var copy = (INetMessage)Activator.CreateInstance(message.GetType());
            copy.Deserialize(new NetworkReader(writer.ToArray()));
            bool wasServer = NetworkServer.active;
            try
            {
                NetworkServer.active = destination.HasFlag(NetworkDestination.Server) || wasServer;
                copy.OnReceived();
            }
            finally
            {
                NetworkServer.active = wasServer;
            }
        }
    }
}
