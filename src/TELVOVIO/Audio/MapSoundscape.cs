using System.Collections.Generic;
using Kart.Matches;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Scans a game level's machines at startup and gives each its sound - gear trains, cranes,
    /// lifts and doors, platforms, drone and heli rotors, portals, the goal, the pond's lapping and
    /// the Teenagers Room clock ticking.
    /// </summary>
    public static class MapSoundscape
    {
        public static void Install()
        {
            if (Application.isBatchMode) return;
            int done = 0;

            // the gears: one emitter per train of gears, at the train's average position, parented
            // like its first gear so it follows the train's motion
            var gears = Object.FindObjectsByType<GearRotator>(FindObjectsInactive.Exclude);
            var trains = new List<List<Transform>>();        // within 15 m of the train's first gear
            foreach (var g in gears)
            {
                // Trains are grouped by distance to their first gear only, so the result depends
                // on the order the gears are found.
                var train = trains.Find(c => (c[0].position - g.transform.position).sqrMagnitude < 15f * 15f);
                if (train == null) trains.Add(new List<Transform> { g.transform });
                else train.Add(g.transform);
            }
            foreach (var train in trains)
            {
                Vector3 at = Vector3.zero;
                foreach (var t in train) at += t.position;
                // train is never empty: each one starts with the gear that made it.
                at /= train.Count;
                if (Emitter("~GearAudio", train[0].parent, at, "gear_grind") != null) done++;
            }

            var jackClip = GameplayAudio.Clip("lift_motor");
            var doorClip = GameplayAudio.Clip("lift_clank");
            var slideClip = GameplayAudio.Clip("door_slide");

            // cranes: a mover that wakes while the crane slews, with travel ignored so its sway
            // doesn't keep switching it on and off
            foreach (var r in Object.FindObjectsByType<CraneRotator>(FindObjectsInactive.Exclude))
            {
                var m = r.gameObject.AddComponent<MoverAudio>();
                m.loop = jackClip;
                m.startClip = doorClip;
                m.stopClip = doorClip;
                m.pitch = 0.7f;
                m.loopVolume = 0.55f;
                // Turning above 1.5 deg/s counts as motion, so idle sway stays under and a slew
                // goes over.
                m.turningSpeed = 1.5f;  // idle sway under, a crane's slew over
                // A travel threshold no platform reaches turns travel detection off, so sway
                // doesn't toggle the loop.
                m.movingSpeed = 999f;   // travel off
                m.maxDistance = 70f;    // the crane towers over the waterfront
                done++;
            }
            foreach (var j in Object.FindObjectsByType<LiftController>(FindObjectsInactive.Exclude)) { Mover(j.gameObject, jackClip, doorClip, 1f); done++; }
            foreach (var d in Object.FindObjectsByType<SlidingDoorLift>(FindObjectsInactive.Exclude))
            {
                // the driver carries the clank and the motor loop; each door panel gets its own slide
                Mover(d.gameObject, jackClip, doorClip, 0.9f); done++;
                // Panels are given no loop, so only the start slide plays and the stop stays
                // silent.
                if (d.doorPanels != null)
                    foreach (var p in d.doorPanels)
                    {
                        if (p == null) continue;
                        var m = p.gameObject.AddComponent<MoverAudio>();
                        m.loop = null;          // shared one-shot clips: a short slide, never a hum
                        m.startClip = slideClip;
                        m.stopClip = null;
                        m.clankVolume = 0.7f;
                        m.movingSpeed = 0.2f;   // panels slide quickly
                        m.maxDistance = 30f;
                    }
            }
            foreach (var p in Object.FindObjectsByType<PlatformUpDown>(FindObjectsInactive.Exclude))
                if (GameplayAudio.AttachLoop(p.gameObject, "lift_hum") != null) done++;

            // flying: drone and heli rotors spin up from stillness, their level read from the rider
            // rather than from motion
            foreach (var d in Object.FindObjectsByType<DroneRider>(FindObjectsInactive.Exclude))
            {
                var props = d.GetComponent<DronePropSpin>();
                var e = GameplayAudio.AttachLoop(d.gameObject, "drone_rotor");
                if (e == null) continue;
                // Without a prop spinner the drone's level falls back to its motion, measured
                // against fullSpeed.
                if (props != null) e.levelSource = () => props.Speed01;
                e.idleLevel = 0f;       // it spins up from and dies back to stillness
                e.speedPitch = 0.3f;    // spin up, not just louder
                e.Apply();
                done++;
            }
            foreach (var v in Object.FindObjectsByType<HelicopterRider>(FindObjectsInactive.Exclude))
            {
                var e = GameplayAudio.AttachLoop(v.gameObject, "heli_rotor");
                if (e == null) continue;
                // Copied to a local so each lambda keeps its own helicopter.
                var heli = v;
                e.levelSource = () => heli.Rotor01;
                e.idleLevel = 0f;
                e.speedPitch = 0.35f;
                e.Apply();
                done++;
            }

            // portals: only the entrance hums
            foreach (var p in Object.FindObjectsByType<RiftPortal>(FindObjectsInactive.Exclude))
            {
                if (p.name.Contains("Entrance") && GameplayAudio.AttachLoop(p.gameObject, "rift_hum") != null) done++;
            }
            var goal = Object.FindAnyObjectByType<VPlatformGoal>();
            if (goal != null && GameplayAudio.AttachLoop(goal.gameObject, "goal_hum") != null) done++;

            {
                // the pond: lapping emitters on a 25 m grid over the merged pool's bounds, wherever a
                // ray down lands on the pond itself
                var pond = GameObject.Find("PondWater_Merged");
                if (pond != null)
                {
                    var water = pond.GetComponentInChildren<Renderer>();
                    var b = water != null ? water.bounds : new Bounds(pond.transform.position, Vector3.one);
                    // Starting 12 m in and stepping 25 m puts points near cell centres; a pond
                    // under 12 m across gets none.
                    for (float x = b.min.x + 12f; x < b.max.x; x += 25f)
                        for (float z = b.min.z + 12f; z < b.max.z; z += 25f)
                        {
                            if (!Physics.Raycast(new Vector3(x, b.max.y + 20f, z), Vector3.down, out var h, 60f,
                                                 ~0, QueryTriggerInteraction.Ignore)
                             || !h.collider.transform.IsChildOf(pond.transform)) continue;
                            if (Emitter("~PondLap", pond.transform, h.point + Vector3.up * 0.3f, "water_lap") != null) done++;
                        }
                }
            }

            {
                // Teenagers Room's clock: one ticking emitter at the clock's spot
                var room = GameObject.Find("[WORLD]/Environment/Part4/Teenagers Room");
                if (room != null && Emitter("~ClockTick", room.transform, TeenRoomClock, "clock_tick") != null) done++;
            }

            Debug.Log($"[Audio] MapSoundscape: {done} emitters on the map's machines and landmarks.");
        }

        /// <summary>A fresh child of parent at a world position with a looping emitter; null (and the
        /// child destroyed) when no loop could be attached.</summary>
        static LoopEmitter Emitter(string name, Transform parent, Vector3 at, string sfx)
        {
            var go = new GameObject(name);
            // Keeps the world position, and the emitter then follows the parent's motion.
            go.transform.SetParent(parent, true);
            go.transform.position = at;
            var e = GameplayAudio.AttachLoop(go, sfx);
            // Drops the empty child so failed attachments leave no stray objects.
            if (e == null) Object.Destroy(go);
            return e;
        }

        /// <summary>A lift/door driver: a clank when it starts and stops and the motor loop while it
        /// moves.</summary>
        static void Mover(GameObject go, AudioClip loop, AudioClip clank, float pitch)
        {
            var m = go.AddComponent<MoverAudio>();
            m.loop = loop;
            m.startClip = clank;
            m.stopClip = clank;
            m.pitch = pitch;
            m.loopVolume = 0.6f;
            m.maxDistance = 45f;
        }

        // Teenagers Room's clock, in world space
        static readonly Vector3 TeenRoomClock = new Vector3(212.1f, 1399.8f, -580f);
    }
}
