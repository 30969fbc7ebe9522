using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // a forged shield. it has 1000 points, wears down under the blows it
    // stops, and splinters when they run out.
    internal sealed class ForgedShield : MonoBehaviour
    {
        public bool Broken = false;
        public float HitPoints = 1000f;
        public float MaxHitPoints = 1000f;
        public string Label = "";
        private readonly Dictionary<int, float> _lastBlow = new Dictionary<int, float>();

        // who holds an object, read off its holder data
        private static readonly FieldInfo HolderData = AccessTools.Field(typeof(Holdable), "holderData");
        private static readonly MethodInfo Dissarm = AccessTools.Method(typeof(Holdable), "Dissarm");

        private static object Holder(Component part)
        {
            var held = part == null ? null : part.GetComponentInParent<Holdable>();
            // Any failure reading the holder is treated as no holder.
            try { return held == null || HolderData == null ? null : HolderData.GetValue(held); } catch { return null; }
        }

        // a blow at any of its pieces counts against the shield they belong to
        public static void Hit(Collider collider, float damage)
        {
            if (collider == null || damage <= 0f) return;
            var shield = collider.GetComponentInParent<ForgedShield>();
            // Hits on pieces without a shield above them are ignored.
            if (shield != null) shield.TakeDamage(damage);
        }

        public void TakeDamage(float amount)
        {
            // A broken shield takes no more damage, so Break runs once.
            if (Broken || amount <= 0f) return;
            HitPoints -= amount;
            if (HitPoints <= 0f) Break();
        }

        // a weapon going into it. its own pieces do not count, and neither does
        // whoever is holding it: that is their shield.
        void OnCollisionEnter(Collision collision)
        {
            if (Broken || collision == null || collision.collider == null) return;
            var weapon = collision.collider.GetComponentInParent<CollisionWeapon>();
            // A weapon that is part of the shield itself never counts.
            if (weapon == null || weapon.transform.IsChildOf(transform)) return;

            var holder = Holder(this);
            // Two null holders are equal but skipped by the null check, so loose items still hit.
            if (holder != null && holder == Holder(weapon)) return;

            // one swing at the shield brings more than one contact
            int id = weapon.GetInstanceID();
            float last;
            // Contacts from the same weapon within a quarter second count as one blow.
            if (_lastBlow.TryGetValue(id, out last) && Time.time - last < 0.25f) return;
            _lastBlow[id] = Time.time;

            // At 8 units per second the blow does full damage; 0.8 gives a tenth at least, 12 and
            // more cap at 1.5 times.
            float force = Mathf.Clamp(collision.relativeVelocity.magnitude / 8f, 0.1f, 1.5f);
            TakeDamage(weapon.damage * force);
        }

        private void Break()
        {
            Broken = true;
            // Overshoot is cleared so the shield never reports negative points.
            HitPoints = 0f;
            // properly, so the hand lets go of it
            try
            {
                var held = GetComponent<Holdable>();
                if (held != null && Dissarm != null) Dissarm.Invoke(held, null);
            }
            catch (System.Exception e)
            {
                BannerlordPlugin.Instance?.Log.LogWarning("[smithy] could not drop a broken shield: " + e.Message);
            }

            Material material = null;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // The first visible material is kept for the splinters before every renderer is
                // hidden.
                if (material == null && r.enabled && r.sharedMaterial != null) material = r.sharedMaterial;
                r.enabled = false;
            }
            // Colliders go too, so the hidden shield stops blocking.
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;

            Splinters(material);
            BannerlordPlugin.Instance?.Log.LogInfo("[smithy] " + (Label.Length > 0 ? Label : "a forged shield") + " splintered.");
        }

        // a few thin plates of the shield's own material that fly apart and are
        // destroyed after a moment
        private void Splinters(Material material)
        {
            var at = transform.position;
            for (int i = 0; i < 7; i++)
            {
                var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var collider = plate.GetComponent<Collider>();
                // Splinters have no collider and fall through everything; they only show.
                if (collider != null) Object.Destroy(collider);
                plate.name = "Shield splinter";
                plate.transform.position = at + UnityEngine.Random.insideUnitSphere * 0.25f;
                plate.transform.rotation = UnityEngine.Random.rotation;
                plate.transform.localScale = new Vector3(
                    UnityEngine.Random.Range(0.04f, 0.12f),
                    UnityEngine.Random.Range(0.20f, 0.45f),
                    0.025f);

                var renderer = plate.GetComponent<Renderer>();
                if (renderer != null && material != null) renderer.sharedMaterial = material;

                var body = plate.AddComponent<Rigidbody>();
                body.mass = 0.2f;
                body.velocity = UnityEngine.Random.insideUnitSphere * 4f + Vector3.up * 3f;
                body.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;

                // Each plate removes itself after 1.4 seconds, so nothing piles up.
                Object.Destroy(plate, 1.4f);
            }
        }
    }
}
