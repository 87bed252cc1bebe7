using System.Collections.Generic;
using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// The ground objects a sortie is about: observation balloons that burn
    /// and come down when destroyed, anti-aircraft gun pits whose barrels
    /// turn toward the player, a ground target dressed after the mission's
    /// target look, and the bombs in flight. Each is a body in
    /// `Barnstormer.Flight` with a position and a state, and this view renders it.
    ///
    /// `HomeHangars` names the home sheds. When a hangar target is destroyed
    /// they are hidden, and the next rebuild brings them back.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public sealed class MissionWorld : MonoBehaviour
    {
        [Header("Solids")]
        public Mesh cube;            // CreatePrimitive(Cube)
        public Mesh sphere;
        public Mesh cylinder;

        [Header("Materials (HDRP/Lit)")]
        public Material fabric;
        public Material basket;
        public Material gunMetal;
        public Material sandbag;
        public Material crate;
        public Material canvas;
        public Material chalk;
        public Material burnt;       // charred / wrecked
        public Material net;
        public Material bomb;

        public EffectsDirector effects;

        private DuelSim _builtFor;
        private Transform _root;

        private readonly List<BalloonView> _balloons = new List<BalloonView>();
        private readonly List<GunView> _guns = new List<GunView>();
        private readonly List<Transform> _bombs = new List<Transform>();
        private TargetView _target;

        public const string HomeHangars = "VosgesHomeHangars";
        private GameObject _hangarsGone;

        public int BalloonCount => _balloons.Count;
        public int GunCount => _guns.Count;
        public bool TargetBuilt => _target != null;
        public bool TargetShownDestroyed => _target != null && _target.shownDestroyed;
        public int BombsShown { get; private set; }

        private void Start()
        {
            var flow = GameFlow.Instance;
            if (flow != null)
            {
                flow.SimEventRaised += OnSimEvent;
            }
        }

        private void OnDestroy()
        {
            var flow = GameFlow.Instance;
            if (flow != null) flow.SimEventRaised -= OnSimEvent;
        }

        // ---- building -------------------------------------------------------

        private Transform Part(Transform parent, Mesh mesh, string name,
                               Vector3 localPos, Vector3 scale, Vector3 euler,
                               Material m, List<Renderer> into = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.transform.localRotation = Quaternion.Euler(euler);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            if (into != null) into.Add(mr);
            return go.transform;
        }

        private static Vector3 V3(Vec3 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }

        // ---- the home ground ------------------------------------------------

        /// <summary>Whether the Vosges hangars are still standing on their plane.</summary>
        public bool HangarsStanding => _hangarsGone == null;

        /// <summary>
        /// The windsock stood ahead of the player at the start of a taxiing
        /// career sortie. It copies its materials from a windsock already in the
        /// scene outside this object; with none there, none is built.
        /// </summary>
        public Windsock StartSock { get; private set; }

        /// <summary>The distance ahead of the player the start windsock stands.</summary>
        public const float StartSockAhead = 46f;

        /// <summary>The distance out to the port side the start windsock stands.</summary>
        public const float StartSockAside = 20f;

        private Windsock BuildStartSock(GameFlow flow, DuelSim sim)
        {
            // The scene's own windsock, not one of ours, lends its materials.
            Windsock existing = null;
            Windsock[] socks = FindObjectsByType<Windsock>(FindObjectsSortMode.None);
            for (int i = 0; i < socks.Length; i++)
            {
                // Windsocks under this object, such as an earlier start sock, are skipped so the
                // materials always come from the scene's own windsock.
                if (!socks[i].transform.IsChildOf(transform))
                {
                    existing = socks[i];
                    break;
                }
            }
            if (existing == null)
            {
                return null;
            }

            var p = sim.player;
            Vector3 ahead = V3(p.Forward); ahead.y = 0f;
            // When the player points almost straight up or down, the flat heading falls back to
            // world forward instead of normalizing a near-zero vector.
            ahead = ahead.sqrMagnitude > 1e-4f ? ahead.normalized : Vector3.forward;
            // Up crossed with ahead points to starboard, so the minus sign turns it to port.
            Vector3 port = -Vector3.Cross(Vector3.up, ahead);
            Vector3 at = V3(p.pos) + ahead * StartSockAhead + port * StartSockAside;
            // Only the final point is set on the terrain, 46 units ahead and 20 units to port.
            at.y = flow.Terrain.HeightAt(at.x, at.z);
            var go = new GameObject("Windsock at the standing");
            // component values are set before the object is live, so Awake
            // runs against them.
            go.SetActive(false);
            go.transform.SetParent(_root, false);
            go.transform.position = at;
            var sock = go.AddComponent<Windsock>();
            sock.mastMaterial = existing.mastMaterial;
            sock.sockMaterial = existing.sockMaterial;
            sock.mastHeight = 6.5f;
            go.SetActive(true);
            return sock;
        }

        private void Rebuild(GameFlow flow)
        {
            // A new sortie lays the decks out afresh: bring the hidden hangars
            // back before anything is destroyed.
            if (_hangarsGone != null)
            {
                _hangarsGone.SetActive(true);
                _hangarsGone = null;
            }

            _builtFor = flow.Sim;
            // Destroy is deferred to the end of the frame, so the old root stays around for the
            // rest of this frame. It is detached only by the new root taking its place.
            if (_root != null) Destroy(_root.gameObject);
            _balloons.Clear();
            _guns.Clear();
            _bombs.Clear();
            _target = null;
            BombsShown = 0;

            _root = new GameObject("Sortie").transform;
            _root.SetParent(transform, false);

            var sim = flow.Sim;
            // With no sim, or no cube mesh, the empty root still exists and the lists stay empty.
            if (sim == null || cube == null) return;

            for (int i = 0; i < sim.balloons.Count; i++)
            {
                // Balloons are given yaws 55 degrees apart, starting at 20 degrees.
                _balloons.Add(BuildBalloon(sim.balloons[i], 20f + 55f * i));
            }

            for (int i = 0; i < sim.guns.Count; i++)
            {
                _guns.Add(BuildGun(sim.guns[i], 37f * i));
            }

            // A ground target is built in a career sortie only.
            if (flow.CareerSortie && sim.targets.Count > 0)
            {
                _target = BuildTarget(sim.targets[0], flow.Mission.targetLook, flow.Scenery);
            }

            // The windsock is parented to _root, so it has to be built after the new root exists.
            StartSock = flow.CareerSortie && sim.player.taxiing ? BuildStartSock(flow, sim) : null;

            // a pool of bombs, shown as the sim drops them
            for (int i = 0; i < 8; i++)
            {
                // Part takes its parent as the first argument, so the pool lives under the sortie
                // root and is destroyed with it on the next rebuild.
                var b = Part(_root, cylinder != null ? cylinder : cube, "Bomb",
                             Vector3.zero, new Vector3(0.32f, 0.55f, 0.32f),
                             Vector3.zero, bomb != null ? bomb : gunMetal);
                b.gameObject.SetActive(false);
                _bombs.Add(b);
            }
        }

        // ---- the balloon ----------------------------------------------------

        private BalloonView BuildBalloon(Balloon b, float yaw)
        {
            var v = new BalloonView { sim = b };

            var root = new GameObject("Observation balloon").transform;
            root.SetParent(_root, false);
            root.position = V3(b.pos);
            root.rotation = Quaternion.Euler(-8f, yaw, 0f);     // nose up, swung off the approach
            v.root = root;

            v.envelope = Part(root, sphere, "Envelope", Vector3.zero,
                              new Vector3(8.5f, 8.5f, 26f), Vector3.zero, fabric, v.skin);
            Part(root, sphere, "LobeBottom", new Vector3(0f, -4.2f, -9.5f), new Vector3(3.6f, 5f, 10f), new Vector3(-18f, 0f, 0f), fabric, v.skin);
            Part(root, sphere, "LobeLeft", new Vector3(-4f, 1f, -9.5f), new Vector3(4.6f, 3.2f, 9f), new Vector3(0f, -14f, 20f), fabric, v.skin);
            Part(root, sphere, "LobeRight", new Vector3(4f, 1f, -9.5f), new Vector3(4.6f, 3.2f, 9f), new Vector3(0f, 14f, -20f), fabric, v.skin);
            Part(root, cube, "Basket", new Vector3(0f, -13f, 1f), new Vector3(1.4f, 1.3f, 1.4f), Vector3.zero, basket);

            // the cable, from the basket down to the ground
            float ground = b.groundY;
            // The cable runs from 14 units below the balloon's centre down to the ground, and is
            // at least one unit long. A unit cylinder is two units tall, so its height scale is
            // half the length.
            float len = Mathf.Max(1f, b.pos.y - 14f - ground);
            v.cable = Part(_root, cylinder, "Cable", Vector3.zero,
                           new Vector3(0.14f, len * 0.5f, 0.14f), Vector3.zero, basket);
            // The cable sits under _root, not under the balloon, so it does not follow the falling
            // balloon. It is hidden once the balloon burns.
            v.cable.position = new Vector3(b.pos.x, ground + len * 0.5f, b.pos.z);

            return v;
        }

        private void UpdateBalloon(BalloonView v, float dt)
        {
            if (!v.sim.destroyed) return;

            if (!v.shownBurning)
            {
                v.shownBurning = true;
                for (int i = 0; i < v.skin.Count; i++) v.skin[i].sharedMaterial = burnt;
            }

            v.fallen += dt;
            // Over five seconds the balloon shrinks to 35%, 20% and 50% on its three axes, and
            // then stays that size.
            float s = Mathf.Clamp01(1f - (v.fallen / 5f));
            v.root.localScale = new Vector3(Mathf.Lerp(0.35f, 1f, s), Mathf.Lerp(0.2f, 1f, s), Mathf.Lerp(0.5f, 1f, s));

            var p = v.root.position;
            float deck = v.sim.groundY + 3f;
            if (p.y > deck)
            {
                // The fall speeds up by 3 units a second each second, from 6, and stops 3 units
                // above the ground. After that, no more fire is spawned.
                p.y = Mathf.Max(deck, p.y - (6f + 3f * v.fallen) * dt);
                v.root.position = p;

                // a long smear of burning hydrogen on the way down
                if (effects != null)
                {
                    effects.BurningWreck(p + Random.insideUnitSphere * 4f, 1f);
                }
            }

            if (v.cable != null && v.cable.gameObject.activeSelf)
            {
                v.cable.gameObject.SetActive(false);
            }
        }

        // ---- the guns -------------------------------------------------------

        private Transform Pit(Transform parent, Vector3 at, float yaw,
                              List<Renderer> into, out Transform barrel)
        {
            var root = new GameObject("Gun pit").transform;
            root.SetParent(parent, false);
            root.position = at;
            root.rotation = Quaternion.Euler(0f, yaw, 0f);

            // sandbags in a ring, a mounting and a barrel that will track us
            for (int i = 0; i < 9; i++)
            {
                float a = i * Mathf.PI * 2f / 9f;
                // Slot 0 is skipped so the ring is left open for an entrance, which leaves eight
                // bags.
                if (i == 0) continue;   // an entrance
                Part(root, cube, "Sandbags", new Vector3(Mathf.Cos(a) * 4.6f, 0.7f, Mathf.Sin(a) * 4.6f),
                     new Vector3(3.3f, 1.6f, 1.3f), new Vector3(0f, 90f - a * Mathf.Rad2Deg, 0f), sandbag, into);
            }
            Part(root, cube, "Mounting", new Vector3(0f, 0.6f, 0f), new Vector3(1.5f, 1.2f, 1.5f), Vector3.zero, gunMetal, into);

            var pivot = new GameObject("Barrel pivot").transform;
            pivot.SetParent(root, false);
            pivot.localPosition = new Vector3(0f, 1.3f, 0f);
            // The barrel is a child of the pivot, so turning only the pivot aims the whole gun.
            // BuildGun keeps the pivot as the barrel.
            pivot.localRotation = Quaternion.Euler(-62f, 0f, 0f);     // laid at a high angle
            Part(pivot, cylinder, "Barrel", new Vector3(0f, 0f, 1.9f),
                 new Vector3(0.3f, 1.9f, 0.3f), new Vector3(90f, 0f, 0f), gunMetal, into);

            barrel = pivot;
            return root;
        }

        private GunView BuildGun(AAGun g, float yaw)
        {
            var v = new GunView { sim = g, lastCooldown = g.cooldown };
            v.root = Pit(_root, V3(g.pos), yaw, v.parts, out v.barrel);
            // a canvas lorry alongside
            Part(v.root, cube, "Lorry", new Vector3(9f, 1.2f, 2f), new Vector3(2.2f, 2.2f, 5.4f),
                 new Vector3(0f, 25f, 0f), canvas, v.parts);
            return v;
        }

        private void UpdateGun(GunView v, DuelSim sim)
        {
            if (v.sim.destroyed)
            {
                if (!v.shownDestroyed)
                {
                    v.shownDestroyed = true;
                    for (int i = 0; i < v.parts.Count; i++) v.parts[i].sharedMaterial = burnt;
                    // and the barrel drops
                    v.barrel.localRotation = Quaternion.Euler(-8f, 40f, 0f);
                }
                return;
            }

            // turn towards the player
            var to = V3(sim.player.pos) - v.barrel.position;
            // If the player is within one unit of the barrel, the look direction would be
            // undefined, so the barrel is not turned.
            if (to.sqrMagnitude > 1f)
            {
                // Only at what is in reach.
                var range = to.magnitude;
                if (range < 2470f)
                {
                    var want = Quaternion.LookRotation(to.normalized, Vector3.up);
                    // The easing uses an exponential rate, so the barrel closes about the same
                    // share of the gap each second whatever the frame rate.
                    var k = 1f - Mathf.Exp(-2f * Time.deltaTime);
                    v.barrel.rotation = Quaternion.Slerp(v.barrel.rotation, want, k);
                }
            }

            // a flash at the muzzle, whenever the sim took another shot
            if (v.sim.cooldown > v.lastCooldown + 1f && effects != null)
            {
                effects.GunFlash(v.barrel.position + v.barrel.forward * 4f, v.barrel.forward);
            }

            v.lastCooldown = v.sim.cooldown;
        }

        // ---- the ground target ---------------------------------------------

        private TargetView BuildTarget(GroundTarget t, TargetLook look, Scenery scenery)
        {
            // a mission that carries no target look has nothing to stand
            if (look == TargetLook.None) return null;

            var v = new TargetView { sim = t };
            var root = new GameObject("Target: " + t.name).transform;
            root.SetParent(_root, false);
            var flow = GameFlow.Instance;

            // the way the valley runs
            float compass = scenery.summerId == "vosges" ? 45f : 8f;

            root.position = V3(t.pos);
            root.rotation = Quaternion.Euler(0f, compass, 0f);
            v.root = root;

            // The layout is seeded from the target's name, so scatter and turns come out the same
            // for the same name within one run. String hash codes are not guaranteed to match
            // across runtimes.
            var rng = new System.Random(t.name.GetHashCode());
            float R(float a, float b) { return Mathf.Lerp(a, b, (float)rng.NextDouble()); }

            // Each piece stands on the terrain height at its own place.
            Transform Stand(string name, Mesh mesh, float x, float z, Vector3 size,
                            float turn, Material m)
            {
                var at = root.TransformPoint(new Vector3(x, 0f, z));
                float ground = flow != null ? flow.Terrain.HeightAt(at.x, at.z) : at.y;
                var go = Part(root, mesh, name, Vector3.zero, size,
                              new Vector3(0f, turn, 0f), m, v.parts);
                // Each piece is lifted by half its height and then sunk 0.3 units, so its base
                // beds slightly into the ground.
                go.position = new Vector3(at.x, ground + 0.5f * size.y - 0.3f, at.z);
                return go;
            }

            switch (look)
            {
                case TargetLook.Battery:
                    // four pits and a limber line
                    for (int i = 0; i < 4; i++)
                    {
                        var at = root.TransformPoint(new Vector3(-36f + 24f * i, 0f, (i % 2) * 4f));
                        float ground = flow != null ? flow.Terrain.HeightAt(at.x, at.z) : at.y;
                        // Pit is given the world rotation compass and builds under root, which
                        // already turns by compass. The net turn is therefore applied on top of
                        // it.
                        Pit(root, new Vector3(at.x, ground, at.z), compass, v.parts, out var barrel);
                        barrel.localRotation = Quaternion.Euler(-24f, 0f, 0f);      // laid a little high, as on the day
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        Stand("Limber", cube, -30f + 20f * i, -20f, new Vector3(2.4f, 1.8f, 4.2f),
                              R(-20f, 20f), crate);
                    }
                    Stand("Dug-out", cube, 0f, -34f, new Vector3(16f, 1.6f, 6f), 0f, sandbag);
                    break;

                case TargetLook.Works:
                    // spoil heaps, pit props and the huts the sappers slept in
                    for (int i = 0; i < 9; i++)
                    {
                        Stand("Spoil", cube, -44f + 11 * i, i % 2 == 0 ? 6f : -6f,
                              new Vector3(15f, 1.4f, 3.2f), i % 2 == 0 ? 32f : -32f, chalk);
                    }
                    for (int i = 0; i < 9; i++)
                    {
                        Stand("Spoil", cube, -44f + 11 * i, 26f + (i % 2 == 0 ? 6f : -6f),
                              new Vector3(15f, 1.2f, 2.8f), i % 2 == 0 ? 32f : -32f, chalk);
                    }
                    for (int i = 0; i < 5; i++)
                    {
                        Stand("Timber", cube, -20f + 9 * i, -22f, new Vector3(3f, 1.6f, 7f), R(-8f, 8f), crate);
                    }
                    Stand("Hut", cube, 30f, -26f, new Vector3(6f, 3f, 10f), 12f, canvas);
                    Stand("Hut", cube, 40f, -24f, new Vector3(6f, 3f, 10f), 4f, canvas);
                    break;

                case TargetLook.Dump:
                    // three ranks of boxes under netting, with a shed at each end
                    for (int row = 0; row < 3; row++)
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            Stand("Stack", cube, -30f + 12f * i + R(-1f, 1f), -16f + 16f * row,
                                  new Vector3(7f, R(2.4f, 3.6f), 6f), R(-5f, 5f), crate);
                        }
                    }
                    // The netting is stood like any piece and then lifted 4.4 units above the
                    // stacks.
                    Stand("Netting", cube, 0f, 0f, new Vector3(78f, 0.25f, 50f), 0f, net).position +=
                        Vector3.up * 4.4f;
                    Stand("Shed", cube, -46f, 2f, new Vector3(8f, 4f, 20f), 0f, canvas);
                    Stand("Shed", cube, 46f, -2f, new Vector3(8f, 4f, 20f), 0f, canvas);
                    break;

                case TargetLook.Depot:
                    // store sheds, crates and lorries
                    for (int i = 0; i < 3; i++)
                    {
                        Stand("Store shed", cube, -28f + 28f * i, 14f, new Vector3(10f, 4.6f, 26f),
                              R(-3f, 3f), canvas);
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        Stand("Crates", cube, -40f + 9f * i, -14f + R(-3f, 3f),
                              new Vector3(5f, R(2f, 3.2f), 5f), R(-10f, 10f), crate);
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        Stand("Lorry", cube, -24f + 16f * i, -30f, new Vector3(2.2f, 2.3f, 5.6f),
                              R(-25f, 25f), canvas);
                    }
                    break;

                case TargetLook.Hangars:
                    // the home hangars: burnt sheds that only show once the
                    // target is destroyed, when the standing sheds are hidden
                    v.halfWide = 12f;
                    v.halfLong = 62f;
                    v.hangars = true;
                    for (int i = 0; i < 4; i++)
                    {
                        var hangar = Stand("Burnt hangar", cube, 0f, (i - 1.5f) * 34f,
                                           new Vector3(24f, 5.6f, 20f), 0f, burnt);
                        // The burnt sheds start hidden and are switched on when the target is
                        // destroyed.
                        hangar.gameObject.SetActive(false);    // no idle prop anywhere
                    }
                    break;

                case TargetLook.RailYard:
                    // wagons, a goods shed and a water tower
                    for (int i = 0; i < 8; i++)
                    {
                        Stand("Wagon", cube, 0f, -42f + 12f * i,
                              new Vector3(2.8f, 3.1f, 10f), 0f, i % 3 == 0 ? canvas : crate);
                    }
                    for (int i = 0; i < 5; i++)
                    {
                        Stand("Wagon", cube, 7f, -20f + 12f * i,
                              new Vector3(2.8f, 3.1f, 10f), 0f, crate);
                    }
                    Stand("Goods shed", cube, -14f, 0f, new Vector3(10f, 5f, 30f), 0f, canvas);
                    Stand("Water tower", cylinder != null ? cylinder : cube, 18f, 30f,
                          new Vector3(5f, 5f, 5f), 0f, gunMetal);
                    break;
            }
            return v;
        }

        private void UpdateTarget(TargetView v, float dt)
        {
            if (v == null) return;
            // A target with no full health reads as fully hurt, so it smokes straight away.
            float frac = v.sim.fullHealth > 0f ? (v.sim.health / v.sim.fullHealth) : 0f;

            if (v.sim.destroyed && !v.shownDestroyed)
            {
                v.shownDestroyed = true;
                if (v.hangars)
                {
                    // GameObject.Find only sees active objects, so the sheds are found only while
                    // they are still standing.
                    var sheds = GameObject.Find(HomeHangars);
                    if (sheds != null)
                    {
                        sheds.SetActive(false);     // the shells leveled them
                        _hangarsGone = sheds;
                    }
                }
                // everything burns and slumps a little
                for (int i = 0; i < v.parts.Count; i++)
                {
                    var r = v.parts[i];
                    // Entries are skipped when the renderer has been destroyed.
                    if (r == null) continue;
                    if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
                    r.sharedMaterial = burnt;
                    var tr = r.transform;
                    var ls = tr.localScale;
                    var p = tr.position;
                    tr.localScale = new Vector3(ls.x, ls.y * 0.4f, ls.z);
                    // The piece is squashed to 40% height, and its centre is lowered by 0.3 of its
                    // old height so its base stays where it was.
                    tr.position = new Vector3(p.x, p.y - 0.3f * ls.y, p.z);
                }
            }

            // a plume over a target that is badly hurt or destroyed
            if (effects == null || frac > 0.85f) return;
            v.smokeCarry += dt * (v.sim.destroyed ? 14f : Mathf.Lerp(5f, 1f, frac));
            // Fractional puffs carry over, so a low rate still yields whole puffs over several
            // frames.
            while (v.smokeCarry >= 1f)
            {
                v.smokeCarry -= 1f;
                var at = v.root.TransformPoint(new Vector3(Random.Range(-v.halfWide, v.halfWide), 0f,
                                                            Random.Range(-v.halfLong, v.halfLong))) + Vector3.up * 2f;
                effects.BurningWreck(at, v.sim.destroyed ? 2.2f : 1.2f);
            }
        }

        // ---- events the sim raised this frame --------------------------------

        private void OnSimEvent(SimEvent e)
        {
            if (effects == null) return;
            switch (e.type)
            {
                case SimEventType.BombBurst:
                    effects.BombBurst(V3(e.pos));
                    break;
                case SimEventType.BalloonDestroyed:
                    effects.BalloonBurst(V3(e.pos));
                    break;
                case SimEventType.GunDestroyed:
                    effects.BombBurst(V3(e.pos));
                    break;
                case SimEventType.TargetDestroyed:
                    effects.TargetGoesUp(V3(e.pos));
                    break;
                case SimEventType.Touchdown:
                    // the bump and the run, straight off the wheels
                    effects.WheelsDown(V3(e.pos), e.value);
                    break;
                case SimEventType.CrashLanded:
                    // a harder contact with the ground
                    effects.WheelsDown(V3(e.pos), 8f + 6f * e.value);
                    break;
            }
        }

        // ---- per-frame ------------------------------------------------------

        private void LateUpdate()
        {
            var flow = GameFlow.Instance;
            if (flow == null) return;
            // The sim is compared by reference, so a new sim object rebuilds the whole world even
            // if its contents are the same. A sim that becomes null also rebuilds, leaving an
            // empty root.
            if (!ReferenceEquals(flow.Sim, _builtFor)) Rebuild(flow);

            var sim = flow.Sim;
            if (sim == null || _root == null) return;
            // While paused, dt is zero, so falling balloons and smoke stand still. Guns still
            // turn, because they use Time.deltaTime directly.
            float dt = flow.Paused ? 0f : Time.deltaTime;

            for (int i = 0; i < _balloons.Count; i++) UpdateBalloon(_balloons[i], dt);
            for (int i = 0; i < _guns.Count; i++) UpdateGun(_guns[i], sim);
            UpdateTarget(_target, dt);

            int shown = 0;
            for (int i = 0; i < _bombs.Count; i++)
            {
                // Only the first eight sim bombs have a pooled view. Any bombs past the pool are
                // not drawn and are not counted in BombsShown.
                bool on = i < sim.bombs.Count;
                if (_bombs[i].gameObject.activeSelf != on) _bombs[i].gameObject.SetActive(on);
                if (on)
                {
                    var b = sim.bombs[i];
                    var vel = V3(b.vel);
                    _bombs[i].position = V3(b.pos);
                    // A bomb with almost no speed keeps its last rotation instead of taking one
                    // from a near-zero vector.
                    if (vel.sqrMagnitude > 1f)
                    {
                        // The cylinder's long axis is local up, so up is turned onto the flight
                        // direction.
                        _bombs[i].rotation = Quaternion.FromToRotation(Vector3.up, vel.normalized);
                    }
                    shown++;
                }
            }
            BombsShown = shown;
        }

        // ---- views ----------------------------------------------------------

        private sealed class BalloonView
        {
            public Balloon sim;
            public Transform root;
            public Transform envelope;
            public Transform cable;
            public float fallen;
            public bool shownBurning;
            public List<Renderer> skin = new List<Renderer>();
        }

        private sealed class GunView
        {
            public AAGun sim;
            public Transform root;
            public Transform barrel;
            public float lastCooldown;
            public bool shownDestroyed;
            public List<Renderer> parts = new List<Renderer>();
        }

        private sealed class TargetView
        {
            public GroundTarget sim;
            public Transform root;
            public bool shownDestroyed;
            public bool shownHurt;
            public bool hangars;
            public float smokeCarry;
            public float halfWide = 28f;
            public float halfLong = 20f;
            public List<Renderer> parts = new List<Renderer>();
        }
    }

    /// <summary>
    /// Listens for clicks in the audio output. Each channel is watched on its
    /// own: a sample whose second difference stands out above `Least` and
    /// above `OverLevel` times the slowly settled level counts as a click,
    /// and nothing counts again on that channel until `Apart` has gone by.
    /// Clicks are counted and their sample stamped only while `Listening`.
    /// </summary>
    public sealed class MixWatch : MonoBehaviour
    {
        /// <summary>
        /// The least swing a sample must show to count as a click.
        /// </summary>
        public const float Least = 0.08f;

        /// <summary>
        /// How many times louder a swing has to stand than the settled level
        /// to count as a click.
        /// </summary>
        public const float OverLevel = 20f;

        /// <summary>
        /// How fast the settled level follows the swing, per sample. Fast
        /// enough to settle, slow enough that a click still reads like one.
        /// </summary>
        public const float LevelShare = 0.002f;

        /// <summary>
        /// How long, in seconds, a channel stays deaf after a click before the
        /// next one counts.
        /// </summary>
        public const float Apart = 0.05f;

        /// <summary>Whether the test is currently listening. Written from the
        /// main thread, read on the audio thread.</summary>
        public static volatile bool Listening;

        private static readonly long[] Heard = new long[32];
        private static int _clicks;
        private static long _samples;
        private static int _rate = 48000;   // until Awake reads the output rate

        /// <summary>Clicks heard while listening, in either channel.</summary>
        public static int Clicks { get { return System.Threading.Volatile.Read(ref _clicks); } }

        // The left ear is channel 0, the right ear channel 1.
        private MixWatch.Ear _left;
        private MixWatch.Ear _right;

        // The last two samples, the settled level the swing is measured
        // against, and the sample until which a click is not counted again.
        public struct Ear
        {
            public float previous;
            public float beforeThat;
            public float level;
            public long quietUntil;
        }

        private void Awake()
        {
            // The rate is read here on the main thread, and the audio thread then uses it to turn
            // seconds into samples.
            _rate = UnityEngine.AudioSettings.outputSampleRate;
        }

        /// <summary>
        /// One sample on one channel. `true` only for the sample a click
        /// stands out on; nothing counts again until `Apart` has gone by.
        /// </summary>
        public static bool Hear(ref MixWatch.Ear e, float x, long n, long apartSamples)
        {
            // This is the second difference of the last three samples. It is near zero on a smooth
            // wave and large where the wave jumps: for samples 0, 0 and then 0.5 it is 0.5.
            float d2 = x - 2f * e.previous + e.beforeThat;
            float a = d2 < 0f ? -d2 : d2;
            // A sample counts only when its swing beats both the fixed floor and twenty times the
            // settled level, and only once the channel's quiet window has run out; a steady tone
            // raises the level and so stops counting itself.
            bool click = a > Least && a > OverLevel * e.level && !(n < e.quietUntil);
            // The level is updated after the test, so a click is measured against the level from
            // before it and does not raise its own bar. With a share of 0.002, a step in the swing
            // is about two-thirds followed after some 500 samples.
            e.level += (a - e.level) * LevelShare;
            e.beforeThat = e.previous;
            e.previous = x;
            // The quiet window starts only on a counted click, so a run of loud samples inside it
            // does not keep pushing it further out.
            if (click) e.quietUntil = n + apartSamples;
            return click;
        }

        // The audio thread: reads the buffer the mixer has filled.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            int frames = data.Length / Mathf.Max(1, channels);
            // Listening is read once per buffer, so a change takes effect at the next buffer
            // boundary.
            bool listening = Listening;
            // At 48000 samples a second, the 0.05 second gap is 2400 samples.
            long apart = (long)(Apart * _rate);
            for (int f = 0; f < frames; f++)
            {
                // The index counts frames since the filter started, across buffers, so the quiet
                // windows carry over from one buffer to the next.
                long n = _samples + f;
                int i = f * channels;

                bool hit = Hear(ref _left, data[i], n, apart);
                // Both channels are always fed through Hear so their history stays current. A hit
                // on both in the same frame still counts once.
                if (channels > 1 && Hear(ref _right, data[i + 1], n, apart)) hit = true;

                if (hit && listening)
                {
                    // The increment returns the new count, so the first click is 1 and goes into
                    // slot 0. Only the last 32 stamps are kept, and later clicks overwrite earlier
                    // slots.
                    int k = System.Threading.Interlocked.Increment(ref _clicks);
                    Heard[(k - 1) % Heard.Length] = n;
                }
            }
            _samples += frames;
        }

        /// <summary>The second a heard click landed on.</summary>
        public static float SecondsOf(int click)
        {
            // A click number maps to the same ring slot it was written to. Once more than 32
            // clicks are heard, an early number reads a later click's stamp.
            return (float)Heard[(click - 1) % Heard.Length] / _rate;
        }
    }
}
