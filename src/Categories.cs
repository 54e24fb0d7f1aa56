using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace XRays
{
    // What a category catches: a list of component types, and name rules for what a type cannot tell apart.
    // The built-in ones are filled in by hand, and their name rules come from the file beside the config.
    internal class Category
    {
        // The key prefix of a category that catches one exact GameObject name.
        public const string NameKeyPrefix = "name:";

        /// <summary>
        /// The key identifies a category in the registry, in the kept name scans and in the rules
        /// file.
        /// </summary>
        public string Key;
        public string Label;
        public string Description;
        public Type[] Types;

        // The name rules, in the file beside the config. Each may be null; "exclude" is checked first and always wins, then
        // the prefixes, then "contains", then "matches" (a regular expression).
        public string[] NameContains;
        public string[] NameStartsWith;
        public string[] NameExcludes;
        public string[] NameMatches;
        public string[] NameExcludesMatches;

        // Roots the mod reaches by a route no component search goes; null when the typed catch is enough.
        public Func<List<GameObject>> RootProvider;
        public bool SkipLocalPlayer;

        /// <summary>
        /// An ordinal prefix test, so a key starting with "Name:" is not a name category.
        /// </summary>
        public bool IsNameCategory => Key != null && Key.StartsWith(NameKeyPrefix, StringComparison.Ordinal);

        public string Name => IsNameCategory ? Key.Substring(NameKeyPrefix.Length) : Label;

        /// <summary>
        /// Exclude lists alone do not count: a category with only exclude rules never starts a name
        /// scan.
        /// </summary>
        public bool HasNameMatch =>
            IsNameCategory ||
            (NameContains != null && NameContains.Length > 0) ||
            (NameStartsWith != null && NameStartsWith.Length > 0) ||
            (NameMatches != null && NameMatches.Length > 0);

        public bool MatchesName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return false;
            }

            if (MatchesExclude(objectName))
            {
                return false;
            }

            if (IsNameCategory)
            {
                // A name category compares the whole name with case, so "Rock" does not catch
                // "rock", while every rule list ignores case.
                return string.Equals(objectName, Name, StringComparison.Ordinal);
            }

            if (HasPrefix(objectName))
            {
                return true;
            }

            if (ContainsAny(NameContains, objectName))
            {
                return true;
            }

            return MatchesAnyPattern(objectName, NameMatches);
        }

        public bool MatchesExclude(string objectName)
        {
            return ContainsAny(NameExcludes, objectName) || MatchesAnyPattern(objectName, NameExcludesMatches);
        }

        private static bool ContainsAny(string[] patterns, string objectName)
        {
            if (string.IsNullOrEmpty(objectName) || patterns == null)
            {
                return false;
            }

            foreach (string pattern in patterns)
            {
                // Empty entries are skipped because IndexOf finds an empty string at 0, so one
                // empty entry in the file would catch every name.
                if (!string.IsNullOrEmpty(pattern) && objectName.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Built regexes, keyed by the exact pattern text and shared by every category, so each
        /// pattern is compiled once.
        /// </summary>
        private static readonly Dictionary<string, Regex> NamePatterns = new Dictionary<string, Regex>(StringComparer.Ordinal);

        private static bool MatchesAnyPattern(string objectName, string[] patterns)
        {
            if (string.IsNullOrEmpty(objectName) || patterns == null)
            {
                return false;
            }

            foreach (string pattern in patterns)
            {
                if (string.IsNullOrEmpty(pattern))
                {
                    continue;
                }

                if (!NamePatterns.TryGetValue(pattern, out Regex regex))
                {
                    // a malformed pattern is no regex at all: matching nothing keeps one bad line from sinking the whole pass.
                    try
                    {
                        // CultureInvariant keeps case-insensitive matching the same on every
                        // machine culture, in line with the ordinal lists.
                        regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                    }
                    catch (ArgumentException)
                    {
                        regex = null;

                        if (XRays.Instance != null)
                        {
                            XRays.Instance.Log.LogError("XRays: bad name pattern, it matches nothing: " + pattern);
                        }
                    }

                    // A bad pattern is kept as null too, so it is neither rebuilt nor reported
                    // again on later passes.
                    NamePatterns[pattern] = regex;
                }

                if (regex != null && regex.IsMatch(objectName))
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasPrefix(string objectName)
        {
            if (NameStartsWith == null)
            {
                return false;
            }

            foreach (string prefix in NameStartsWith)
            {
                // Empty prefixes are skipped for the same reason: every name starts with an empty
                // string.
                if (!string.IsNullOrEmpty(prefix) && objectName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // The category for one exact GameObject name.
        public static Category ForName(string objectName)
        {
            // It has no types, so only the name scan finds its objects, and it has no exclude
            // lists. It is in the registry only if passed to Register.
            return new Category
            {
                Key = NameKeyPrefix + objectName,
                Label = objectName,
                Types = Array.Empty<Type>(),
            };
        }
    }

    // The catch of XRays: a category answers with a list of component types, filled in by hand; every component of one of
    // those types is taken, once, and the name rules add what the types cannot tell apart.
    internal static class Categories
    {
        public const string CreaturesKey = "creatures";

        // Every category that ships with the mod, in the order the panel and the settings file use, and a copy sorted by label.
        public static readonly Category[] BuiltIn;
        public static readonly Category[] DisplayOrder;
        private static readonly Dictionary<string, Category> Registry;

        static Categories()
        {
            // This order is also TypedOwner's order: the first built-in category whose types an
            // object carries owns it.
            BuiltIn = new[]
            {
                new Category
                {
                    Key = "trees",
                    Label = "Trees",
                    Description = "Every tree, plus the stubs, roots and branches that only carry a Destructible, matched by name.",
                    Types = new[] { typeof(TreeBase), typeof(TreeLog) },
                },
                // No types: an ore and a plain stone carry the same components, so only the name rules catch the ores.
                new Category
                {
                    Key = "ores", Label = "Ores",
                    Description = "The ore veins themselves: copper, tin, iron, silver, obsidian, meteorite, flametal, sulfur, gold and coal, "
                        + "plus the pieces of the giant corpses (petrified bones, ancient armour, swords, soft tissue). Only the name tells them "
                        + "apart: the game marks an ore and a plain stone with the same components, and a broken giant piece carries MineRock5 like a plain stone.",
                },
                new Category
                {
                    Key = "rocks", Label = "Rocks",
                    Description = "Boulders, stones and cliffs, plus every mineable rock that is no ore (MineRock5 and MineRock), matched by component and by name.",
                    Types = new[] { typeof(MineRock5), typeof(MineRock) },
                },
                new Category { Key = "pickable", Label = "Pickable resources", Description = "What can be gathered by hand: berries, mushrooms, feathers and the rest (Pickable).", Types = new[] { typeof(Pickable), typeof(PickableItem) } },
                new Category { Key = "build", Label = "Build pieces", Description = "Everything that can be built by hand: walls, floors, furniture and workstations (Piece and WearNTear).", Types = new[] { typeof(WearNTear), typeof(Piece) } },
                new Category
                {
                    Key = CreaturesKey,
                    Label = "Creatures",
                    Description = "The animals and the monsters (Character), plus the fish and the birds, with the bars the game draws over them.",
                    Types = new[] { typeof(Character), typeof(Fish), typeof(RandomFlyingBird) },
                    // the local player is a Character too, and is left out.
                    SkipLocalPlayer = true,
                },
                new Category { Key = "items", Label = "Ground items", Description = "What lies on the ground: every dropped item and resource (ItemDrop).", Types = new[] { typeof(ItemDrop) } },
                new Category { Key = "plants", Label = "Crops",
                    Description = "The plants you grow: carrots, turnips, onions, anything carrying a Plant component.",
                    Types = new[] { typeof(Plant) } },
                new Category { Key = "spawners", Label = "Spawners", Description = "The spawners, the nests and piles, the evil hearts and the holes that open on approach.", Types = new[] { typeof(CreatureSpawner), typeof(SpawnArea), typeof(TriggerSpawner) } },
                // the clutter's grassroot object is reached through the root provider.
                new Category { Key = "clutter", Label = "Grass / vegetation", Description = "The clutter growing in the world: bushes, grass patches, ferns, reeds, moss, mushrooms and flowers.", Types = new[] { typeof(InstanceRenderer) }, RootProvider = GrassRoots },
                new Category { Key = "locations", Label = "Locations", Description = "The structures the game places on its own: ruins, dungeon entrances and everything a Location carries.", Types = new[] { typeof(LocationProxy), typeof(Location) } },
            };

            DisplayOrder = SortByLabel(BuiltIn);

            Registry = new Dictionary<string, Category>();

            foreach (Category category in BuiltIn)
            {
                // A key repeated in BuiltIn would leave only the later category in the registry.
                Registry[category.Key] = category;
            }
        }

        // A copy of the categories, sorted by label.
        private static Category[] SortByLabel(Category[] source)
        {
            // A copy, so BuiltIn keeps the order TypedOwner relies on.
            Category[] sorted = (Category[])source.Clone();

            // Ordinal order puts every capital letter before every lower-case one. "Grass /
            // vegetation" comes before "Ground items" because 'a' is below 'o'.
            Array.Sort(sorted, (a, b) => string.CompareOrdinal(a.Label, b.Label));

            return sorted;
        }

        public static bool TryGet(string key, out Category category)
        {
            return Registry.TryGetValue(key, out category);
        }

        // How long, in seconds, a pass over the world by name is kept before it is read again.
        public const float DefaultNameScanInterval = 4f;

        // The kept name scans per category key, and when each one was read.
        private static readonly Dictionary<string, NameScan> NameScans = new Dictionary<string, NameScan>();

        public static float NameScanDuration()
        {
            XRays xrays = XRays.Instance;

            // Falls back to 4 seconds when the plugin or its setting is not there yet. The value
            // is read on every check, so a changed setting applies to scans already kept.
            return xrays != null && xrays.NameScanInterval != null ? xrays.NameScanInterval.Value : DefaultNameScanInterval;
        }

        // A category that should take part too calls Register once; a category with the same key is replaced.
        public static void Register(Category category)
        {
            if (category != null && !string.IsNullOrEmpty(category.Key))
            {
                // Replacing a built-in key changes only what TryGet and All return. BuiltIn,
                // TypedOwner and the rules file still use the original object.
                Registry[category.Key] = category;
            }
        }

        public static IEnumerable<Category> All => Registry.Values;

        // after a category's rules have changed, so the next pass names what is there now
        public static void Invalidate(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                NameScans.Remove(key);
            }
        }

        public static List<GameObject> CollectRoots(Category category)
        {
            // One seen set spans all three routes, in the order provided, typed, named. An object
            // found twice stays where it was first found.
            List<GameObject> found = new List<GameObject>();
            HashSet<int> seen = new HashSet<int>();

            if (category == null)
            {
                return found;
            }

            long provided = ReconcileTiming.Stamp();
            AddProvidedRoots(category, found, seen);
            AddTypedRoots(category, found, seen);
            // This timing covers only the provided and typed roots; the name scan is timed on its
            // own.
            ReconcileTiming.AddSince("of which collect", provided);

            if (category.HasNameMatch)
            {
                foreach (GameObject root in NameScanOf(category))
                {
                    // Unity's == treats a destroyed object as null, so kept name-scan roots
                    // destroyed since the scan are dropped here.
                    if (root != null && seen.Add(root.GetInstanceID()))
                    {
                        found.Add(root);
                    }
                }
            }

            return found;
        }

        public static int Count(Category category)
        {
            // Runs a full collection, name scan included, on every call.
            return CollectRoots(category).Count;
        }

        // The grassroot object itself, as the clutter category's root provider.
        public static List<GameObject> GrassRoots()
        {
            List<GameObject> roots = new List<GameObject>();
            Transform root = GrassRoot();

            if (root != null)
            {
                roots.Add(root.gameObject);
            }

            return roots;
        }

        // The clutter system's "grassroot" child, under which the clutter lives.
        public static Transform GrassRoot()
        {
            ClutterSystem instance = ClutterSystem.instance;

            if (instance == null)
            {
                // Searches the scene when the static instance is not set.
                foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsByType(typeof(ClutterSystem), FindObjectsSortMode.None))
                {
                    instance = found as ClutterSystem;

                    if (instance != null)
                    {
                        break;
                    }
                }
            }

            // Transform.Find with a plain name looks only at direct children. The result is null
            // without a clutter system or without that child.
            return instance == null ? null : instance.transform.Find("grassroot");
        }

        // The direct child of the grassroot a transform is in.
        public static Transform GrassItem(Transform transform)
        {
            Transform root = GrassRoot();

            if (root == null || transform == null || (transform != root && !transform.IsChildOf(root)))
            {
                return null;
            }

            Transform child = transform;

            // For grassroot/bush/leaf this returns bush. For the grassroot itself it returns the
            // grassroot.
            while (child != root && child.parent != null && child.parent != root)
            {
                child = child.parent;
            }

            return child;
        }

        // Whatever the category's root provider reports, without the destroyed ones.
        private static void AddProvidedRoots(Category category, List<GameObject> roots, HashSet<int> seen)
        {
            if (category.RootProvider == null)
            {
                return;
            }

            // Provided roots skip the exclude rules that typed roots go through.
            List<GameObject> provided = category.RootProvider();

            if (provided == null)
            {
                return;
            }

            foreach (GameObject root in provided)
            {
                if (root != null && seen.Add(root.GetInstanceID()))
                {
                    roots.Add(root);
                }
            }
        }

        private static void AddTypedRoots(Category category, List<GameObject> roots, HashSet<int> seen)
        {
            if (category.Types == null)
            {
                return;
            }

            foreach (Type type in category.Types)
            {
                // With SortMode.None the order is unspecified, so the list order can differ
                // between calls.
                foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None))
                {
                    Component component = found as Component;

                    if (component == null)
                    {
                        continue;
                    }

                    Player player = component as Player;

                    if (category.SkipLocalPlayer && player != null && player == Player.m_localPlayer)
                    {
                        continue;
                    }

                    // The component's own GameObject is taken, not the top of its hierarchy.
                    GameObject root = component.gameObject;

                    // An excluded name drops the object even when its type matches. TypedOwner
                    // skips it the same way, so another category's name rules can still take it.
                    if (category.MatchesExclude(root.name))
                    {
                        continue;
                    }

                    if (seen.Add(root.GetInstanceID()))
                    {
                        roots.Add(root);
                    }
                }
            }
        }

        // The roots the name rules find, kept for a while before the world is searched again.
        private static List<GameObject> NameScanOf(Category category)
        {
            // With 4 seconds and a scan at 10.0 s, every call before 14.0 s reuses that scan.
            if (NameScans.TryGetValue(category.Key, out NameScan kept) && Time.realtimeSinceStartup - kept.Time < NameScanDuration())
            {
                // The kept list itself is returned; callers copy from it and must not change it.
                return kept.Roots;
            }

            // The time is taken before the scan, so a slow scan does not stretch how long it is
            // kept.
            NameScan scan = new NameScan { Time = Time.realtimeSinceStartup };

            long named = ReconcileTiming.Stamp();
            AddNamedRoots(category, scan.Roots);
            ReconcileTiming.AddSince("of which names", named);

            // Kept under the key, so two categories sharing a key share one scan until Invalidate
            // or expiry.
            NameScans[category.Key] = scan;

            return scan.Roots;
        }

        // Only the topmost matching node counts, so the parts inside a matched object are not taken as objects of their own;
        // nodes a typed category owns, and nodes under another category's provided roots, are left out.
        private static void AddNamedRoots(Category category, List<GameObject> roots)
        {
            HashSet<int> seen = new HashSet<int>();
            // Computed once per scan rather than per node.
            HashSet<Transform> foreign = ForeignRoots(category);

            // This walks every Transform in the scene, which is why the result is kept.
            foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsByType(typeof(Transform), FindObjectsSortMode.None))
            {
                Transform transform = found as Transform;

                // The cheap name test runs first; the parent walks and component lookups run only
                // for names that match.
                if (transform == null || !category.MatchesName(transform.name) || IsUnderAny(transform, foreign))
                {
                    continue;
                }

                // Objects a typed category owns are already in the typed catch. A matching
                // ancestor already stands for its parts.
                if (TypedOwner(transform.gameObject) != null || HasMatchingParent(transform, category))
                {
                    continue;
                }

                if (seen.Add(transform.gameObject.GetInstanceID()))
                {
                    roots.Add(transform.gameObject);
                }
            }
        }

        // The roots the other categories' root providers report; null when there are none.
        private static HashSet<Transform> ForeignRoots(Category category)
        {
            // Null rather than an empty set avoids an allocation when no other category has a
            // provider. IsUnderAny treats null as no roots.
            HashSet<Transform> foreign = null;

            foreach (Category other in All)
            {
                if (other == category || other.RootProvider == null)
                {
                    continue;
                }

                // Providers are asked again on every scan, so the foreign roots follow the world
                // as it is now.
                List<GameObject> provided = other.RootProvider();

                if (provided == null)
                {
                    continue;
                }

                foreach (GameObject root in provided)
                {
                    if (root == null)
                    {
                        continue;
                    }

                    if (foreign == null)
                    {
                        foreign = new HashSet<Transform>();
                    }

                    foreign.Add(root.transform);
                }
            }

            return foreign;
        }

        private static bool IsUnderAny(Transform transform, HashSet<Transform> roots)
        {
            if (roots == null || transform == null)
            {
                return false;
            }

            // The walk starts at the transform itself, so a provided root is foreign too, not only
            // what lies under it.
            for (Transform parent = transform; parent != null; parent = parent.parent)
            {
                if (roots.Contains(parent))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasMatchingParent(Transform transform, Category category)
        {
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
            {
                // A matching parent that a typed category owns does not hide its children, so such
                // a child is still taken as an object of its own.
                if (category.MatchesName(parent.name) && TypedOwner(parent.gameObject) == null)
                {
                    return true;
                }
            }

            return false;
        }

        private static Category TypedOwner(GameObject go)
        {
            // Only built-in categories own objects, in BuiltIn order. Registered categories never
            // do.
            foreach (Category category in BuiltIn)
            {
                // Ores has no types and is skipped. A category whose exclude rules catch the name
                // does not own the object, as in AddTypedRoots.
                if (category.Types == null || category.MatchesExclude(go.name))
                {
                    continue;
                }

                foreach (Type type in category.Types)
                {
                    if (go.GetComponent(type) != null)
                    {
                        return category;
                    }
                }
            }

            return null;
        }

        // One pass over the world the name matches find: the times are in realtimeSinceStartup, which counts through pauses.
        private class NameScan
        {
            public float Time;
            public readonly List<GameObject> Roots = new List<GameObject>();
        }
    }
}
