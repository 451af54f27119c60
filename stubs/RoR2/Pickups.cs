// Stand-in for Risk of Rain 2's chests, pickup droplets and orbs; an orb arrives at once, with no travel.
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Droplets here only spawn an object at the position and ignore velocity, where the game
    /// launches a droplet that becomes a pickup on landing. A chest's ItemDrop goes through the
    /// same hook chain as any droplet.
    /// </summary>
    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public ChestBehavior chest;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) =>
            On.RoR2.PickupDropletController.CreatePickupDropletChain(CreatePickupDropletOrig)(pickupInfo, position, velocity);

        private static void CreatePickupDropletOrig(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            go.AddComponent<PickupDropletController>().createPickupInfo = pickupInfo;
        }
    }

    public class ChestBehavior : MonoBehaviour
    {
        public UniquePickup currentPickup;

        public void ItemDrop() =>
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = currentPickup, chest = this }, transform.position, Vector3.zero);
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken, contextToken;
    }

    public class GenericDisplayNameProvider : MonoBehaviour
    {
        public string displayToken;
    }
}

namespace RoR2.Orbs
{
    public class Orb
    {
        public HurtBox target;
        public virtual void OnArrival()
        {
        }
    }

    public class GenericDamageOrb : Orb
    {
        public GameObject attacker;
        public float damageValue, procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public override void OnArrival()
        {
            if (target && target.healthComponent)
                target.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, damage = damageValue, procCoefficient = procCoefficient,
                    damageColorIndex = damageColorIndex, damageType = damageType
                });
        }
    }

    public class OrbManager
    {
        public static readonly OrbManager instance = new OrbManager();

        // Arrival is called through MonoMod, so a Hook on an orb's OnArrival runs.
        public void AddOrb(Orb orb) => Hook.Call(orb.GetType().GetMethod(nameof(Orb.OnArrival)), orb);
    }
}
