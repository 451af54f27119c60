using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SandsweptQuality.Effects
{
    internal static class TemporalTransistor
    {
        // minimum time between two counted jumps
        private const float Interval = 0.5f;

        // last counted jump and last pulse per body
        private static readonly Dictionary<CharacterBody, float> _lastAuthorityJump = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Entries are keyed by body and only dropped at stage start, which keeps destroyed bodies
        /// from piling up across stages.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> _lastServerPulse = new Dictionary<CharacterBody, float>();

        // the private flag on the state that says a jump was requested
        private static readonly FieldInfo _jumpInputReceived = typeof(GenericCharacterMain).GetField("jumpInputReceived", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        // watches for jumps on the client that owns the character
        public static void Init()
        {
            On.EntityStates.GenericCharacterMain.ProcessJump_bool += ProcessJump;

            // reset the jump cooldown table between stages
            Stage.onStageStartGlobal += _ =>
            {
                _lastAuthorityJump.Clear();
                _lastServerPulse.Clear();
            };
        }

        // checks if the jump got fired
        private static bool JumpInputReceived(GenericCharacterMain state)
        {
            // If the field cannot be found, every call is treated as a jump request, and the jump
            // count check after orig is the only filter.
            return _jumpInputReceived == null || (bool)_jumpInputReceived.GetValue(state);
        }

        // handles the logic for jumping and reflects the recharge on the client
        private static void ProcessJump(On.EntityStates.GenericCharacterMain.orig_ProcessJump_bool orig, GenericCharacterMain self, bool ignoreRequirements)
        {
            CharacterBody body = null;
            CharacterMotor motor = null;
            bool watchJump = false;
            bool wasGrounded = false;
            int jumpsBefore = 0;

            // snapshot the movement data so the client can detect the jump if it never replicates
            try
            {
                // The snapshot must be taken before orig, since orig is what raises jumpCount. It
                // has its own try so that orig always runs.
                if (Content.TemporalTransistor.Active && self != null && self.outer)
                    if (JumpInputReceived(self)) body = self.outer.commonComponents.characterBody;
                if (body && body.hasEffectiveAuthority)
                {
                    motor = body.characterMotor;
                    if (body && motor)
                        if (Content.TemporalTransistor.Counts(body).TotalQualityCount > 0)
                        {
                            watchJump = true;
                            wasGrounded = motor.isGrounded;
                            jumpsBefore = motor.jumpCount;
                        }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Temporal Transistor (pre-jump): " + e);
            }

            orig(self, ignoreRequirements);

            if (!watchJump)
                return;

            try
            {
                // only count it when a mid-air jump went through
                if (!(motor && motor.jumpCount > jumpsBefore) || wasGrounded)
                    return;

                // guard against getting called twice for the one jump
                var now = Time.time;
                // A jump 0.2 s after the last counted one on this body is dropped, and one 0.5 s
                // after it counts.
                if (_lastAuthorityJump.TryGetValue(body, out var last) && now - last < Interval)
                    return;
                _lastAuthorityJump[body] = now;

                // speed up cooldowns locally so it reflects instantly, regardless of sync
                var counts = Content.TemporalTransistor.Counts(body);
                float speedup = Q.SumCapped(counts, 0.25f, 0.5f, 1f, 2f, 3f);
                if (body.skillLocator)
                    foreach (var skill in body.skillLocator.AllSkills)
                        if (skill && skill.stock < skill.maxStock)
                            skill.RunRecharge(speedup);

                // effects and aoe run for everyone via a message back to the host
                if (NetworkServer.active)
                    ServerPulse(body);
                else if (body.networkIdentity)
                    new TransistorPulseMessage(body.networkIdentity.netId).Send(NetworkDestination.Server);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Temporal Transistor (jump): " + e);
            }
        }

        // handles the effects for jumping and needs to be ran server side
        public static void ServerPulse(CharacterBody body)
        {
            // Callers may pass null, as the message handler does when the id is not found. Clients
            // return here, so only the server applies the slow.
            if (!NetworkServer.active || !body)
                return;

            var counts = Content.TemporalTransistor.Counts(body);
            if (counts.TotalQualityCount <= 0)
                return;

            // also watched from the jumper itself, so drop repeats for the one interval
            var now = Time.time;
            // The server window of 0.4 s is shorter than the 0.5 s authority interval, so pulses
            // sent at that spacing still pass when they arrive slightly early.
            if (_lastServerPulse.TryGetValue(body, out var last) && now - last < 0.4f)
                return;
            _lastServerPulse[body] = now;

            // slow every enemy in range with a stacked time slow
            float radius = Q.ByHighest(counts, 8f, 10f, 14f, 20f);
            // Every enemy in range gets the same magnitude of 50 for 2 s, and quality only widens
            // the radius.
            Hooks.ForEachEnemyInRadius(body.corePosition, radius, Hooks.TeamOf(body), enemy =>
                Buffs.ApplyMagnitude(enemy, Buffs.TimeSlowed, 50, 2f));
        }
    }

    // the jump message only carries the body's network id, the host does the tracking
    internal sealed class TransistorPulseMessage : INetMessage
    {
        private NetworkInstanceId _bodyId;

        /// <summary>
        /// The receiving side builds the message with this empty constructor and fills in the id
        /// through Deserialize.
        /// </summary>
        public TransistorPulseMessage()
        {
        }

        public TransistorPulseMessage(NetworkInstanceId bodyId) => _bodyId = bodyId;

        public void Serialize(NetworkWriter writer) => writer.Write(_bodyId);
        public void Deserialize(NetworkReader reader) => _bodyId = reader.ReadNetworkId();

        public void OnReceived()
        {
            try
            {
                // Only the host acts on the message, and a missing object passes null, which
                // ServerPulse ignores.
                if (!NetworkServer.active)
                    return;
                var go = Util.FindNetworkObject(_bodyId);
                TemporalTransistor.ServerPulse(go ? go.GetComponent<CharacterBody>() : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Temporal Transistor (pulse message): " + e);
            }
        }
    }
}
