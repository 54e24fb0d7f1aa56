using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace XRays
{
    internal class VisibilityManager
    {
        /// <summary>Default seconds between periodic re-reconciles while anything is hidden, so terrain LOD levels and newly loaded chunks that show themselves again get re-hidden.</summary>
        public const float DefaultUpdateInterval = 2f;

        public float UpdateInterval = DefaultUpdateInterval;

        /// <summary>Number of fixed world options (terrain, water, clouds, mist, player, HUD) ahead of the built-in categories in an option array.</summary>
        public const int WorldOptionCount = 6;

        // The option state from before a reveal, or null while not revealing.
        private bool[] revealedFrom;

        private readonly Dictionary<int, Renderer> hiddenRenderers = new Dictionary<int, Renderer>();
        // Our own record of how each touched renderer looked before we hid it, keyed like hiddenRenderers. Restore puts it back exactly.
        private readonly Dictionary<int, RendererState> rendererStates = new Dictionary<int, RendererState>();
        private readonly Dictionary<int, InstanceRenderer> hiddenInstances = new Dictionary<int, InstanceRenderer>();
        /// <summary>
        /// The enabled flag each instance had before we hid it, keyed like hiddenInstances.
        /// </summary>
        private readonly Dictionary<int, bool> instanceStates = new Dictionary<int, bool>();
        private readonly Dictionary<int, CachedRoot> rendererCache = new Dictionary<int, CachedRoot>();
        /// <summary>
        /// Scratch list for ids to remove. The cache cannot be modified while it is enumerated, and
        /// the list is reused between passes.
        /// </summary>
        private readonly List<int> deadRoots = new List<int>();

        private struct RendererState
        {
            public bool Enabled;
            public bool ForceOff;
            public RendererState(bool enabled, bool forceOff) { Enabled = enabled; ForceOff = forceOff; }
        }

        private class CachedRoot
        {
            public GameObject Root;
            public Renderer[] Renderers;
            public InstanceRenderer[] Instances;
            public int NextPass;

            public void Collect(GameObject go, int nextPass)
            {
                Root = go;
                Renderers = go.GetComponentsInChildren<Renderer>(true);
                Instances = go.GetComponentsInChildren<InstanceRenderer>(true);
                NextPass = nextPass;
            }
        }

        // Individually-hidden objects, keyed by instance id so entries whose objects were destroyed can be dropped instead of held forever.
        private readonly Dictionary<int, GameObject> individualObjects = new Dictionary<int, GameObject>();
        private readonly HashSet<string> hiddenCategories = new HashSet<string>();
        private readonly HashSet<int> hiddenRoots = new HashSet<int>();

        // The renderer cache holds the set of renderers under each hidden root and is refreshed lazily, staggered across passes: a cached entry is rescanned at most every RendererBuckets passes.
        private const int RendererBuckets = 10;
        /// <summary>
        /// Incremented once per Reconcile. NextPass values in the cache are compared against it.
        /// </summary>
        private int passCounter;
        private int staggerCounter;

        /// <summary>True while the periodic maintenance tick should run: any world option, category or object is hidden.</summary>
        public bool AnyActive => TerrainHidden || WaterHidden || CloudsHidden || MistHidden || PlayerHidden || hiddenCategories.Count > 0 || individualObjects.Count > 0;

        // Re-hide on a slow tick rather than every frame. The periodic tick uses UpdateInterval.
        private float refreshTimer;
        public int HiddenRootCount => hiddenRoots.Count;
        public int IndividualCount => individualObjects.Count;
        public int OffListCount => individualObjects.Count + HiddenNameCategoryCount;

        // Name-keyed ("name:X") categories count towards the off list.
        public int HiddenNameCategoryCount
        {
            get
            {
                int n = 0;
                foreach (string key in hiddenCategories)
                {
                    // Keys with the "name:" prefix count. OffListCount adds these to the
                    // individually hidden objects.
                    if (key.StartsWith(Category.NameKeyPrefix)) { n++; }
                }
                return n;
            }
        }

        /// <summary>Terrain (the <see cref="Heightmap"/> ground meshes) is hidden.</summary>
        public bool TerrainHidden { get; private set; }

        public void SetTerrain(bool hidden)
        {
            // An unchanged value returns early, so no Reconcile pass runs.
            if (TerrainHidden == hidden) { return; }
            TerrainHidden = hidden;
            Reconcile();
        }

        public void ToggleTerrain() => SetTerrain(!TerrainHidden);

        /// <summary>Water (oceans, lakes, fluid bodies) is hidden.</summary>
        public bool WaterHidden { get; private set; }

        public void SetWater(bool hidden)
        {
            if (WaterHidden == hidden) { return; }
            WaterHidden = hidden;
            Reconcile();
        }

        public void ToggleWater() => SetWater(!WaterHidden);

        /// <summary>Vanilla clouds are hidden: the cloud-named objects under EnvMan plus its cloud renderers.</summary>
        public bool CloudsHidden { get; private set; }

        public void SetClouds(bool hidden)
        {
            if (CloudsHidden == hidden) { return; }
            CloudsHidden = hidden;
            Reconcile();
        }

        public void ToggleClouds() => SetClouds(!CloudsHidden);

        /// <summary>Mist / fog effects are hidden: mist- and fog-named objects under EnvMan, MistEmitter and ParticleMist effects, and the render fog.</summary>
        public bool MistHidden { get; private set; }

        public void SetMist(bool hidden)
        {
            if (MistHidden == hidden) { return; }
            MistHidden = hidden;
            Reconcile();
        }

        public void ToggleMist() => SetMist(!MistHidden);

        /// <summary>The local player is hidden.</summary>
        public bool PlayerHidden { get; private set; }

        public void SetPlayer(bool hidden)
        {
            if (PlayerHidden == hidden) { return; }
            PlayerHidden = hidden;
            Reconcile();
        }

        public void TogglePlayer() => SetPlayer(!PlayerHidden);

        /// <summary>Hides the vanilla player HUD root and the creature name/health plates.</summary>
        public bool HudHidden { get; private set; }
        private float enemyHudAlpha = 1f;
        private bool enemyHudRaycasts = true;

        public void SetHud(bool hidden)
        {
            if (HudHidden == hidden) { return; }
            HudHidden = hidden;
            ApplyHud();
        }

        public void ToggleHud() => SetHud(!HudHidden);

        public bool IsCategoryHidden(string key)
        {
            return !string.IsNullOrEmpty(key) && hiddenCategories.Contains(key);
        }

        /// <summary>Hides or shows a category and returns how many roots it currently covers.</summary>
        public int SetCategory(Category category, bool hidden)
        {
            if (category == null) { return 0; }
            // The category is registered and its root cache invalidated before counting. The count
            // reflects a fresh collection whether hiding or showing.
            Categories.Register(category);
            Categories.Invalidate(category.Key);
            int count = Categories.CollectRoots(category).Count;
            if (hidden) { hiddenCategories.Add(category.Key); }
            else { hiddenCategories.Remove(category.Key); }
            Reconcile();
            return count;
        }

        /// <summary>Toggles a single object; returns true when it is now hidden.</summary>
        public bool ToggleObject(GameObject go)
        {
            if (go == null) { return false; }
            int id = go.GetInstanceID();
            // Toggling is keyed by instance id: a second call on the same object unhides it.
            bool hide = !individualObjects.ContainsKey(id);
            if (hide) { individualObjects[id] = go; }
            else { individualObjects.Remove(id); }
            Reconcile();
            return hide;
        }

        public bool IsObjectHidden(GameObject go)
        {
            // True if the object or any ancestor is individually hidden. Null gives false.
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                if (individualObjects.ContainsKey(t.gameObject.GetInstanceID())) { return true; }
            }
            return false;
        }

        public bool IsRootHidden(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                if (hiddenRoots.Contains(t.gameObject.GetInstanceID())) { return true; }
            }
            return false;
        }

        public void RestoreAll()
        {
            TerrainHidden = false;
            WaterHidden = false;
            CloudsHidden = false;
            MistHidden = false;
            PlayerHidden = false;
            hiddenCategories.Clear();
            individualObjects.Clear();
            revealedFrom = null;
            // Flags are set directly so that only one Reconcile runs. SetHud still applies the HUD
            // change, and revealedFrom is cleared so the next ToggleChecked starts a new reveal.
            SetHud(false);
            Reconcile();
        }

        public void HideAll()
        {
            TerrainHidden = true;
            WaterHidden = true;
            CloudsHidden = true;
            MistHidden = true;
            PlayerHidden = true;
            // Every registered category is hidden, including non-built-in ones. Individually
            // hidden objects are left as they are.
            foreach (Category category in Categories.All)
            {
                hiddenCategories.Add(category.Key);
            }
            revealedFrom = null;
            SetHud(true);
            Reconcile();
        }

        public bool IsRevealing => revealedFrom != null;

        /// <summary>True when any world option or built-in category is hidden.</summary>
        public bool AnyOptionChecked
        {
            get
            {
                if (TerrainHidden || WaterHidden || CloudsHidden || MistHidden || PlayerHidden || HudHidden) { return true; }
                foreach (Category category in Categories.BuiltIn)
                {
                    if (hiddenCategories.Contains(category.Key)) { return true; }
                }
                return false;
            }
        }

        /// <summary>First call remembers the current options and sets them all off (or all on when none were set); the second call brings the remembered options back, keeping any turned on in between (none after an all-on reveal).</summary>
        public void ToggleChecked()
        {
            bool[] current = CaptureOptions();
            if (revealedFrom == null)
            {
                bool anyChecked = AnyOptionChecked;
                revealedFrom = current;
                // If any option was on, everything is switched off. If none was on, everything is
                // switched on.
                ApplyOptions(Filled(current, !anyChecked));
                return;
            }
            // Each option ends up on if it was on before the reveal or was turned on during it.
            // For example, from {terrain on, water off} and current {terrain off, water on}, the
            // result is both on. A reveal from nothing on switched everything on itself, so then
            // the options go back to all off. The loop assumes revealedFrom and current have the
            // same length, so Categories.BuiltIn must not change size while revealing.
            bool[] restored = (bool[])revealedFrom.Clone();
            bool keepTurnedOn = Array.IndexOf(restored, true) >= 0;
            for (int i = 0; i < restored.Length; i++)
            {
                restored[i] = restored[i] || (keepTurnedOn && current[i]);
            }
            revealedFrom = null;
            ApplyOptions(restored);
        }

        public bool[] CaptureOptions()
        {
            // Layout: indices 0–5 are terrain, water, clouds, mist, player and HUD, followed by
            // the built-in categories in Categories.BuiltIn order.
            bool[] state = new bool[WorldOptionCount + Categories.BuiltIn.Length];
            state[0] = TerrainHidden;
            state[1] = WaterHidden;
            state[2] = CloudsHidden;
            state[3] = MistHidden;
            state[4] = PlayerHidden;
            state[5] = HudHidden;
            for (int i = 0; i < Categories.BuiltIn.Length; i++)
            {
                state[WorldOptionCount + i] = IsCategoryHidden(Categories.BuiltIn[i].Key);
            }
            return state;
        }

        /// <summary>
        /// The state must be at least WorldOptionCount plus Categories.BuiltIn.Length long. The HUD
        /// is only reapplied when it changes, and a single Reconcile covers everything else.
        /// </summary>
        public void ApplyOptions(bool[] state)
        {
            TerrainHidden = state[0];
            WaterHidden = state[1];
            CloudsHidden = state[2];
            MistHidden = state[3];
            PlayerHidden = state[4];
            if (HudHidden != state[5])
            {
                HudHidden = state[5];
                ApplyHud();
            }
            for (int i = 0; i < Categories.BuiltIn.Length; i++)
            {
                string key = Categories.BuiltIn[i].Key;
                if (state[WorldOptionCount + i]) { hiddenCategories.Add(key); }
                else { hiddenCategories.Remove(key); }
            }
            Reconcile();
        }

        private static bool[] Filled(bool[] from, bool value)
        {
            bool[] result = new bool[from.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = value;
            }
            return result;
        }

        public void Tick(float deltaTime)
        {
            // The HUD paths run every tick, even when nothing else is active. AnyActive leaves out
            // HudHidden, so the HUD is never kept hidden by the timed Reconcile.
            ReconcileTiming.Tick(deltaTime);
            ApplyEnemyHud();
            if (HudHidden) { ApplyHud(); }
            if (!AnyActive) { return; }
            // The timer only advances while something is active. With an interval of 2 and ticks
            // of 0.5, Reconcile runs every fourth tick.
            refreshTimer += deltaTime;
            if (refreshTimer < UpdateInterval) { return; }
            refreshTimer = 0f;
            Reconcile();
        }

        /// <summary>Works out every renderer that should be hidden right now and applies that set.</summary>
        public void Reconcile()
        {
            ReconcileTiming.Begin();
            passCounter++;
            HashSet<int> waterSurfaces = CollectWaterSurfaceIds();
            Dictionary<int, Renderer> wanted = new Dictionary<int, Renderer>();
            Dictionary<int, InstanceRenderer> wantedInstances = new Dictionary<int, InstanceRenderer>();
            HashSet<int> roots = new HashSet<int>();

            if (TerrainHidden)
            {
                foreach (Heightmap map in CollectHeightmaps())
                {
                    // Water surface renderers are excluded here, so hiding terrain never hides
                    // water. Only the water option adds them, directly by id.
                    AddRenderers(map != null ? map.gameObject : null, wanted, wantedInstances, waterSurfaces);
                }
                foreach (TerrainLod lod in Object.FindObjectsByType<TerrainLod>(FindObjectsSortMode.None))
                {
                    AddRenderers(lod != null ? lod.gameObject : null, wanted, wantedInstances, waterSurfaces);
                }
                ReconcileTiming.Mark("terrain");
            }
            if (WaterHidden)
            {
                foreach (WaterVolume volume in CollectWaterVolumes())
                {
                    if (volume != null && volume.m_waterSurface != null)
                    {
                        // Added by id directly, so the water-surface exclusion used for the other
                        // options never applies to it.
                        wanted[volume.m_waterSurface.GetInstanceID()] = volume.m_waterSurface;
                    }
                }
                foreach (GameObject ocean in CollectOceanRoots())
                {
                    AddRenderers(ocean, wanted, wantedInstances, waterSurfaces);
                }
                ReconcileTiming.Mark("water");
            }
            if (CloudsHidden)
            {
                foreach (GameObject cloud in CollectCloudRoots())
                {
                    // No exclusion set, so clouds (and mist below) take every renderer in their
                    // subtree, water surfaces included.
                    AddRenderers(cloud, wanted, wantedInstances, null);
                }
                EnvMan env = EnvMan.instance;
                if (env != null)
                {
                    AddWanted(env.m_clouds, wanted);
                    AddWanted(env.m_rainClouds, wanted);
                    AddWanted(env.m_rainCloudsDownside, wanted);
                }
                ReconcileTiming.Mark("clouds");
            }
            if (MistHidden)
            {
                foreach (GameObject mist in CollectMistRoots())
                {
                    AddRenderers(mist, wanted, wantedInstances, null);
                }
                foreach (MistEmitter emitter in Object.FindObjectsByType<MistEmitter>(FindObjectsSortMode.None))
                {
                    AddRenderers(emitter.gameObject, wanted, wantedInstances, null);
                    if (emitter.m_psystem != null)
                    {
                        // Entries are keyed by instance id, so this is harmless if the renderer is
                        // also under the emitter's own tree.
                        AddWanted(emitter.m_psystem.GetComponent<Renderer>(), wanted);
                    }
                }
                foreach (ParticleMist particleMist in Object.FindObjectsByType<ParticleMist>(FindObjectsSortMode.None))
                {
                    AddRenderers(particleMist.gameObject, wanted, wantedInstances, null);
                }
                ReconcileTiming.Mark("mist");
            }
            if (PlayerHidden)
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    // The player is scanned fresh every pass and never goes through the renderer
                    // cache.
                    AddRenderers(player.gameObject, wanted, wantedInstances, waterSurfaces, true);
                }
                ReconcileTiming.Mark("player");
            }

            foreach (string key in hiddenCategories)
            {
                Category category;
                if (!Categories.TryGet(key, out category)) { continue; }
                foreach (GameObject root in Categories.CollectRoots(category))
                {
                    if (root == null) { continue; }
                    roots.Add(root.GetInstanceID());
                    AddRenderers(root, wanted, wantedInstances, waterSurfaces);
                }
            }
            foreach (KeyValuePair<int, GameObject> pair in individualObjects)
            {
                GameObject go = pair.Value;
                if (go == null) { continue; }
                roots.Add(pair.Key);
                AddRenderers(go, wanted, wantedInstances, waterSurfaces);
            }

            // Rebuilt from scratch every pass, so IsRootHidden only reflects roots of categories
            // and objects hidden as of the last Reconcile.
            hiddenRoots.Clear();
            hiddenRoots.UnionWith(roots);
            PurgeRendererCache();
            ReconcileTiming.Mark("roots");

            Apply(wanted, wantedInstances);
            // Run after Apply so the creature plates follow the category change in the same pass.
            // ApplyFog follows the mist flag.
            ApplyEnemyHud();
            ApplyFog();
            ReconcileTiming.Mark("apply");
        }

        /// <summary>The creature (enemy) HUD is a CanvasGroup we alpha to 0 and disable raycasts on, rather than toggling it active. The values we recorded are put back once it is no longer wanted hidden. Driven by the HUD option or the creatures category.</summary>
        private void ApplyEnemyHud()
        {
            // The creature plates are hidden by either the HUD option or the "creatures" category.
            bool wanted = HudHidden || IsCategoryHidden(Categories.CreaturesKey);
            CanvasGroup canvas = enemyHudGroup;
            // Not wanted and nothing held: there is nothing to restore.
            if (!wanted && canvas == null) { return; }

            EnemyHud enemy = EnemyHud.instance;
            GameObject root = (enemy != null) ? enemy.m_hudRoot : null;
            if (root == null) { return; }

            // A destroyed group compares equal to null, so the stale reference is cleared. If the
            // HUD root was replaced, the old group is forgotten and its recorded values are not
            // written back to the new root.
            if (canvas == null) { enemyHudGroup = null; }
            else if (canvas.gameObject != root) { enemyHudGroup = null; canvas = null; }

            if (!wanted)
            {
                if (canvas != null) { canvas.alpha = enemyHudAlpha; canvas.blocksRaycasts = enemyHudRaycasts; enemyHudGroup = null; }
                return;
            }

            if (canvas == null)
            {
                canvas = root.GetComponent<CanvasGroup>();
                // When we add the CanvasGroup ourselves, the values restored later are full alpha
                // and raycasts on. The component stays on the root after restoring.
                if (canvas == null) { enemyHudAlpha = 1f; enemyHudRaycasts = true; canvas = root.AddComponent<CanvasGroup>(); }
                else { enemyHudAlpha = canvas.alpha; enemyHudRaycasts = canvas.blocksRaycasts; }
                enemyHudGroup = canvas;
            }
            // Written only when different, so the per-tick call leaves an already-hidden HUD
            // untouched.
            if (canvas.alpha != 0f) { canvas.alpha = 0f; }
            if (canvas.blocksRaycasts) { canvas.blocksRaycasts = false; }
        }
        private CanvasGroup enemyHudGroup;

        private void ApplyHud()
        {
            Hud hud = Hud.instance;
            GameObject root = hud != null ? hud.m_rootObject : null;
            if (root == null) { return; }
            if (HudHidden)
            {
                // Deactivating the HUD root can leave the pause menu parked off-screen, so it is
                // pulled back.
                if (root.activeSelf) { root.SetActive(false); }
                KeepPauseMenuOnScreen();
                return;
            }
            // The game's own hidden flag is cleared so that showing the HUD fully restores it.
            if (hud.m_userHidden)
            {
                hud.m_userHidden = false;
            }
            if (!root.activeSelf)
            {
                root.SetActive(true);
            }
            // A root parked at x of 1000 or more is moved back to the origin. Positions below that
            // are left as they are.
            if (root.transform.localPosition.x >= NotVisibleThreshold)
            {
                root.transform.localPosition = Vector3.zero;
            }
        }

        // Only bring back a root that was parked well off-screen.
        private const float NotVisibleThreshold = 1000f;

        private static void KeepPauseMenuOnScreen()
        {
            Menu menu = Menu.instance;
            if (menu == null || menu.m_root == null) { return; }
            if (menu.m_root.localPosition.x >= NotVisibleThreshold) { menu.m_root.localPosition = Vector3.zero; }
        }

        private static IEnumerable<Heightmap> CollectHeightmaps()
        {
            // The game keeps every Heightmap in a registry. Use it when it has anything — it's far cheaper than scanning the scene. Fall back to a scan only if it's empty.
            List<IMonoUpdater> all = Heightmap.Instances;
            // The registry holds IMonoUpdater entries. Anything that is not a Heightmap is
            // skipped, and if none are left the scene is scanned instead.
            if (all != null && all.Count > 0)
            {
                List<Heightmap> maps = new List<Heightmap>(all.Count);
                foreach (IMonoUpdater updater in all)
                {
                    Heightmap map = updater as Heightmap;
                    if (map != null)
                    {
                        maps.Add(map);
                    }
                }
                if (maps.Count > 0) { return maps; }
            }
            return Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None);
        }

        private static IEnumerable<WaterVolume> CollectWaterVolumes()
        {
            // Same registry-first approach; scan only if the registry is empty.
            List<WaterVolume> all = WaterVolume.Instances;
            // The registry list itself is returned. Callers only iterate it and must not modify
            // it.
            if (all != null && all.Count > 0) { return all; }
            return Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None);
        }

        private static HashSet<int> CollectWaterSurfaceIds()
        {
            HashSet<int> surfaces = new HashSet<int>();
            foreach (WaterVolume volume in CollectWaterVolumes())
            {
                if (volume != null && volume.m_waterSurface != null) { surfaces.Add(volume.m_waterSurface.GetInstanceID()); }
            }
            return surfaces;
        }

        private static IEnumerable<GameObject> CollectOceanRoots()
        {
            // The ocean is a water-named child of EnvMan with its own renderers, so we hide it as a tree, like the clouds.
            return CollectEnvironmentRoots("water");
        }

        private static IEnumerable<GameObject> CollectCloudRoots()
        {
            List<GameObject> result = new List<GameObject>();
            EnvMan env = EnvMan.instance;
            if (env == null) { return result; }
            CollectCloudRoots(env.transform, result);
            return result;
        }

        private static void CollectCloudRoots(Transform parent, List<GameObject> result)
        {
            foreach (Transform child in parent)
            {
                if (child == null) { continue; }
                // Matching is case-insensitive. The search stops descending at a match because the
                // whole matched subtree is hidden.
                if (child.name.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0) { result.Add(child.gameObject); }
                else { CollectCloudRoots(child, result); }
            }
        }

        private static IEnumerable<GameObject> CollectMistRoots()
        {
            List<GameObject> result = new List<GameObject>();
            EnvMan env = EnvMan.instance;
            if (env == null) { return result; }
            CollectMistRoots(env.transform, result);
            return result;
        }

        private static void CollectMistRoots(Transform parent, List<GameObject> result)
        {
            foreach (Transform child in parent)
            {
                if (child == null) { continue; }
                if (child.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0 || child.name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0) { result.Add(child.gameObject); }
                else { CollectMistRoots(child, result); }
            }
        }

        // Render fog (RenderSettings.fog): we remember the original once and drive it to false while mist is hidden, restoring it when mist is shown again.
        private bool fogTaken;
        private bool fogOriginal = true;

        private void ApplyFog()
        {
            if (MistHidden)
            {
                // The original fog setting is captured only once, so our own false is never
                // recorded as the original.
                if (!fogTaken) { fogOriginal = RenderSettings.fog; fogTaken = true; }
                RenderSettings.fog = false;
            }
            else if (fogTaken)
            {
                RenderSettings.fog = fogOriginal;
                fogTaken = false;
            }
        }

        private static IEnumerable<GameObject> CollectEnvironmentRoots(string namePart)
        {
            List<GameObject> result = new List<GameObject>();
            EnvMan env = EnvMan.instance;
            if (env == null) { return result; }
            // Only direct children of EnvMan are searched, unlike the recursive cloud and mist
            // searches.
            foreach (Transform child in env.transform)
            {
                if (child != null && child.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0) { result.Add(child.gameObject); }
            }
            return result;
        }

        private static void AddWanted(Renderer renderer, Dictionary<int, Renderer> wanted)
        {
            if (renderer != null) { wanted[renderer.GetInstanceID()] = renderer; }
        }

        /// <summary>Drops cached roots whose root was destroyed, so the cache doesn't keep growing with dead entries.</summary>
        private void PurgeRendererCache()
        {
            foreach (KeyValuePair<int, CachedRoot> entry in rendererCache)
            {
                if (entry.Value == null || entry.Value.Root == null) { deadRoots.Add(entry.Key); }
            }
            foreach (int id in deadRoots) { rendererCache.Remove(id); }
            deadRoots.Clear();
        }

        /// <summary>The renderer cache entry for a root, refreshed lazily: an entry is rescanned once its NextPass has come, at most every RendererBuckets passes.</summary>
        private CachedRoot CachedRootOf(GameObject go)
        {
            int id = go.GetInstanceID();
            CachedRoot cached;
            // A destroyed root compares equal to null, so an entry whose Root no longer matches is
            // rebuilt instead of reused.
            if (rendererCache.TryGetValue(id, out cached) && cached != null && cached.Root == go)
            {
                // Until the due pass, the cached arrays are reused as they are. Renderers added
                // under a root after its last scan are not hidden until the next refresh, at most
                // RendererBuckets passes later.
                if (cached.NextPass > passCounter) { return cached; }
                cached.Collect(go, passCounter + RendererBuckets); // refresh in place, no new allocation
                return cached;
            }
            cached = new CachedRoot();
            // New roots are spread evenly over the buckets instead of sharing the next one, so they don't all come up for refresh together.
            cached.Collect(go, passCounter + 1 + (staggerCounter++ % RendererBuckets));
            rendererCache[id] = cached;
            return cached;
        }

        private void AddRenderers(GameObject go, Dictionary<int, Renderer> wanted, Dictionary<int, InstanceRenderer> wantedInstances, HashSet<int> excluded, bool fresh = false)
        {
            if (go == null)
            {
                return;
            }
            Renderer[] renderers;
            InstanceRenderer[] instances;
            if (fresh)
            {
                // Scanned fresh every pass instead of through the cache.
                renderers = go.GetComponentsInChildren<Renderer>(true);
                instances = go.GetComponentsInChildren<InstanceRenderer>(true);
            }
            else
            {
                CachedRoot cached = CachedRootOf(go);
                renderers = cached.Renderers;
                instances = cached.Instances;
            }
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) { continue; }
                int id = renderer.GetInstanceID();
                if (excluded == null || !excluded.Contains(id)) { wanted[id] = renderer; }
            }
            foreach (InstanceRenderer instance in instances)
            {
                if (instance != null) { wantedInstances[instance.GetInstanceID()] = instance; }
            }
        }

        private void Apply(Dictionary<int, Renderer> wanted, Dictionary<int, InstanceRenderer> wantedInstances)
        {
            // Stop hiding (and restore) things that are no longer wanted.
            List<int> noLongerWanted = null;
            foreach (KeyValuePair<int, Renderer> pair in hiddenRenderers)
            {
                if (wanted.ContainsKey(pair.Key)) { continue; }
                if (noLongerWanted == null) { noLongerWanted = new List<int>(); }
                noLongerWanted.Add(pair.Key);
            }
            if (noLongerWanted != null)
            {
                foreach (int id in noLongerWanted) { RestoreRenderer(id); }
            }
            List<int> instanceNoLongerWanted = null;
            foreach (KeyValuePair<int, InstanceRenderer> pair in hiddenInstances)
            {
                if (wantedInstances.ContainsKey(pair.Key)) { continue; }
                if (instanceNoLongerWanted == null) { instanceNoLongerWanted = new List<int>(); }
                instanceNoLongerWanted.Add(pair.Key);
            }
            if (instanceNoLongerWanted != null)
            {
                foreach (int id in instanceNoLongerWanted) { RestoreInstanceRenderer(id); }
            }

            // Hide what is newly wanted, recording its state first.
            foreach (KeyValuePair<int, Renderer> pair in wanted)
            {
                // Skip anything already hidden. Recording it again would store the hidden state
                // (disabled, forced off), and a later restore would leave it hidden.
                if (hiddenRenderers.ContainsKey(pair.Key))
                {
                    continue;
                }
                Renderer renderer = pair.Value;
                // The state is recorded before the renderer is touched, and both flags are saved
                // because both are overwritten just below.
                hiddenRenderers[pair.Key] = renderer;
                rendererStates[pair.Key] = new RendererState(renderer.enabled, renderer.forceRenderingOff);
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
            foreach (KeyValuePair<int, InstanceRenderer> pair in wantedInstances)
            {
                if (hiddenInstances.ContainsKey(pair.Key))
                {
                    continue;
                }
                InstanceRenderer instance = pair.Value;
                hiddenInstances[pair.Key] = instance;
                instanceStates[pair.Key] = instance.enabled;
                instance.enabled = false;
            }

            // Prune destroyed entries. Unity reports destroyed objects as null; there is nothing left to restore, so we drop the tracking entry.
            List<int> dead = null;
            foreach (KeyValuePair<int, Renderer> pair in hiddenRenderers)
            {
                if (pair.Value == null)
                {
                    if (dead == null) { dead = new List<int>(); }
                    dead.Add(pair.Key);
                }
                else
                {
                    // Re-assert each pass in case the game switched it back on.
                    pair.Value.enabled = false;
                    pair.Value.forceRenderingOff = true;
                }
            }
            if (dead != null)
            {
                foreach (int id in dead) { hiddenRenderers.Remove(id); rendererStates.Remove(id); }
            }
            List<int> deadInstances = null;
            foreach (KeyValuePair<int, InstanceRenderer> pair in hiddenInstances)
            {
                if (pair.Value == null)
                {
                    if (deadInstances == null) { deadInstances = new List<int>(); }
                    deadInstances.Add(pair.Key);
                }
                else
                {
                    pair.Value.enabled = false;
                }
            }
            if (deadInstances != null)
            {
                foreach (int id in deadInstances) { hiddenInstances.Remove(id); instanceStates.Remove(id); }
            }
            // Destroyed individually hidden objects are dropped here too. Otherwise AnyActive
            // would stay true and the periodic tick would keep running.
            List<int> deadIndividual = null;
            foreach (KeyValuePair<int, GameObject> pair in individualObjects)
            {
                if (pair.Value == null)
                {
                    if (deadIndividual == null) { deadIndividual = new List<int>(); }
                    deadIndividual.Add(pair.Key);
                }
            }
            if (deadIndividual != null)
            {
                foreach (int id in deadIndividual) { individualObjects.Remove(id); }
            }
        }

        private void RestoreRenderer(int id)
        {
            Renderer renderer;
            if (hiddenRenderers.TryGetValue(id, out renderer))
            {
                // Put back exactly what was there before we hid it. If the renderer is already gone the tracking entry is just dropped.
                RendererState state;
                // When the renderer is already destroyed, or has no recorded state, the tracking
                // entries are still removed and nothing is written.
                if (renderer != null && rendererStates.TryGetValue(id, out state))
                {
                    renderer.enabled = state.Enabled;
                    renderer.forceRenderingOff = state.ForceOff;
                }
                hiddenRenderers.Remove(id);
                rendererStates.Remove(id);
            }
        }

        private void RestoreInstanceRenderer(int id)
        {
            InstanceRenderer instance;
            if (hiddenInstances.TryGetValue(id, out instance))
            {
                bool enabled;
                if (instance != null && instanceStates.TryGetValue(id, out enabled))
                {
                    instance.enabled = enabled;
                }
                hiddenInstances.Remove(id);
                instanceStates.Remove(id);
            }
        }
    }
}
