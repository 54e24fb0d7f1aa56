using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace XRays
{
    // What a ray under the cursor hits: one object or group, its category, and how that
    // category matched the hit.
    internal class PickResult
    {
        public PickKind Kind;

        // null for terrain and water.
        public Category Category;

        // The picked root object. For terrain: the heightmap object, for water: the water
        // object.
        public GameObject Root;

        // The root's name, or "Terrain" / "Water".
        public string Name;

        /// <summary>
        /// Pick sets this only for object roots. Hidden terrain and water are passed over rather
        /// than returned.
        /// </summary>
        public bool Hidden;
        public Vector3 Position;
        /// <summary>
        /// This is the distance along the ray to the hit collider, even when Position is the root's
        /// position.
        /// </summary>
        public float Distance;

        // How the hit was matched, for display only.
        public Type MatchedType;
        public string MatchedName;
        public string MatchedRoot;
        public string HitPath;
    }

    // The picker: one ray through the cursor, answered with what it hits, and a
    // description of the hit for the settings panel.
    internal static class PickService
    {
        // Casts against all layers, triggers ignored, nearest hit first; the local player
        // is skipped. Terrain and water are returned unless they are hidden, an object
        // root unless it is hidden. The nearest hidden root is returned when nothing
        // visible is hit.
        public static PickResult Pick(float maxDistance, VisibilityManager visibility)
        {
            Camera camera = GetCamera();

            if (camera == null || visibility == null) return null;

            Ray ray = camera.ScreenPointToRay(GetPointerPosition());
            // Trigger colliders are ignored so that trigger volumes cannot block the pick.
            RaycastHit[] hits = Physics.RaycastAll(ray, maxDistance, ~0, QueryTriggerInteraction.Ignore);

            if (hits.Length == 0) return null;

            // Unity returns RaycastAll hits in no fixed order, and the loop below takes the first
            // match, so the hits are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            Player self = Player.m_localPlayer;
            PickResult hiddenHit = null;

            foreach (RaycastHit hit in hits)
            {
                Transform hitTransform = hit.collider != null ? hit.collider.transform : null;

                if (hitTransform == null) continue;
                if (self != null && hitTransform.IsChildOf(self.transform)) continue; // the player, own weapons included

                PickResult classified = Classify(hitTransform);

                // Classify gives null for the game's own ClutterSystem and EnvMan objects, and the
                // ray looks through them.
                if (classified == null) continue;

                classified.Distance = hit.distance;
                classified.Position = classified.Kind == PickKind.Object && classified.Root != null
                    ? classified.Root.transform.position
                    : hit.point; // terrain and water report the point that was hit
                // The path is built before the visibility test, so a hidden hit that is returned
                // carries it too.
                classified.HitPath = BuildHitPath(hitTransform, classified.Root);

                if (classified.Kind == PickKind.Terrain)
                {
                    // When terrain is hidden, the loop goes on, and the ray sees what lies behind
                    // it.
                    if (!visibility.TerrainHidden) return classified;
                }
                else if (classified.Kind == PickKind.Water)
                {
                    if (!visibility.WaterHidden) return classified;
                }
                else if (visibility.IsRootHidden(classified.Root))
                {
                    classified.Hidden = true;
                    // Only the nearest hidden root is kept, and any visible hit further along
                    // still wins over it.
                    if (hiddenHit == null) hiddenHit = classified;
                }
                else
                {
                    return classified;
                }
            }

            return hiddenHit; // nothing visible in reach; seeing what is hidden beats reporting nothing
        }

        // Lines for the settings window: what was hit, its category and whether it is
        // hidden, the game types and match, the hit path, and where it is and how close.
        public static string Describe(float maxDistance, VisibilityManager visibility)
        {
            PickResult pick = Pick(maxDistance, visibility);

            if (pick == null) return "Under the cursor: none";

            string what;

            switch (pick.Kind)
            {
                case PickKind.Terrain: what = "Terrain"; break;
                case PickKind.Water: what = "Water"; break;
                default: what = pick.Name; break;
            }

            string line = "Under the cursor: " + what;

            if (pick.Category != null) line += "  ·  Category: " + pick.Category.Label;
            if (pick.Hidden || (pick.Root != null && visibility.IsRootHidden(pick.Root))) line += "  ·  hidden";

            // The description is always four lines: the summary, the types, the hit path, and the
            // details.
            return line + "\n" + TypesLine(pick) + "\n" + HitLine(pick) + "\n" + Details(pick);
        }

        // The hit's path, or the picked root's name when there is none.
        private static string HitLine(PickResult pick)
        {
            string hit = pick.HitPath;

            if (string.IsNullOrEmpty(hit)) hit = pick.Root != null ? pick.Root.name : pick.Name;

            return "Hit: " + hit;
        }

        // The category's game types and which one - or which match - decided the hit; the
        // answer to why a category did or did not take something.
        private static string TypesLine(PickResult pick)
        {
            if (pick.Kind == PickKind.Terrain) return "Game type: Heightmap";
            if (pick.Kind == PickKind.Water) return "Game type: WaterVolume";

            Category category = pick.Category;

            if (category == null) return "Game type: none";
            if (category.IsNameCategory) return "Game type: none  ·  category created by name";

            string types = "none";

            if (category.Types != null && category.Types.Length != 0)
            {
                string[] names = new string[category.Types.Length];

                for (int i = 0; i < category.Types.Length; i++) names[i] = category.Types[i].Name;

                types = string.Join(", ", names);
            }

            if (category.HasNameMatch) types += " + names";

            string matched;

            // The match is reported in this order of precedence: type, then name, then root. "?"
            // means no match field is set.
            if (pick.MatchedType != null) matched = pick.MatchedType.Name;
            else if (pick.MatchedName != null) matched = "name (\"" + pick.MatchedName + "\")";
            else if (pick.MatchedRoot != null) matched = pick.MatchedRoot;
            else matched = "?";

            return "Game types: " + types + "  ·  match: " + matched;
        }

        // Where the object is and how far away the hit was.
        private static string Details(PickResult pick)
        {
            Vector3 p = pick.Position;
            return "Pos (" + Format(p.x) + ", " + Format(p.y) + ", " + Format(p.z) + ")  ·  " + Format(pick.Distance) + " m";
        }

        private static string Format(float value)
        {
            // Invariant culture keeps the decimal point as "." in every locale, for example 12.345
            // gives "12.3".
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Up a collider's parents, nearest first; nearer matches win, first match wins.
        private static PickResult Classify(Transform start)
        {
            for (Transform current = start; current != null; current = current.parent)
            {
                // These objects end the whole hit; their parents are not tested.
                if (current.GetComponent<ClutterSystem>() != null || current.GetComponent<EnvMan>() != null) return null; // the game's own

                // Checks run in this order: terrain, water, built-in types, grass, then a plain
                // root. For an object carrying several of these, the earlier check wins.
                if (current.GetComponent<Heightmap>() != null)
                {
                    return new PickResult { Kind = PickKind.Terrain, Root = current.gameObject, Name = "Terrain", MatchedType = typeof(Heightmap) };
                }

                if (current.GetComponent<WaterVolume>() != null || IsWaterSurface(current))
                {
                    return new PickResult { Kind = PickKind.Water, Root = current.gameObject, Name = "Water", MatchedType = typeof(WaterVolume) };
                }

                // A built-in category whose game types the object carries, unless its name
                // is excluded.
                foreach (Category category in Categories.BuiltIn)
                {
                    // An excluded name only skips this category at this level. Parents are still
                    // tested against it.
                    if (category.Types == null || category.MatchesExclude(current.name)) continue;

                    foreach (Type type in category.Types)
                    {
                        if (current.GetComponent(type) != null)
                        {
                            return new PickResult { Kind = PickKind.Object, Category = category, Root = current.gameObject, Name = current.name, MatchedType = type };
                        }
                    }
                }

                Transform item = Categories.GrassItem(current);

                if (item != null) return GrassResult(item);

                // An object with a ZNetView or an LODGroup is a root.
                if (current.GetComponent<ZNetView>() != null || current.GetComponent<LODGroup>() != null) return ObjectResult(current);

                // The top of the hierarchy is a root as well.
                if (current.parent == null) return ObjectResult(current);
            }

            // This is reached only for a null start, since the topmost transform always returns
            // above.
            return null;
        }

        // A Water component, or an object named WaterSurface.
        private static bool IsWaterSurface(Transform current)
        {
            if (current.GetComponent<Water>() != null) return true;

            // The name comparison ignores case, so "watersurface" matches as well.
            return string.Equals(current.name, "WaterSurface", StringComparison.OrdinalIgnoreCase);
        }

        private static PickResult GrassResult(Transform item)
        {
            Category category;

            // When there is no "clutter" category, Category stays null and the name test below is
            // skipped.
            Categories.TryGet("clutter", out category);

            PickResult result = new PickResult { Kind = PickKind.Object, Category = category, Root = item.gameObject, Name = item.name };

            // The match is decided by the component first, then the category name, and "grass
            // root" otherwise.
            if (item.GetComponent<InstanceRenderer>() != null) result.MatchedType = typeof(InstanceRenderer);
            else if (category != null && category.MatchesName(item.name)) result.MatchedName = item.name;
            else result.MatchedRoot = "grass root";

            return result;
        }

        // The first built-in category matching the root's name, else a category for the
        // name itself.
        private static PickResult ObjectResult(Transform current)
        {
            foreach (Category category in Categories.BuiltIn)
            {
                if (category.MatchesName(current.name))
                {
                    return new PickResult { Kind = PickKind.Object, Category = category, Root = current.gameObject, Name = current.name, MatchedName = current.name };
                }
            }

            // The fallback sets no match field, so TypesLine relies on the category's
            // IsNameCategory.
            return new PickResult { Kind = PickKind.Object, Category = Category.ForName(current.name), Root = current.gameObject, Name = current.name };
        }

        // The names from the hit collider up to and including the picked root, at most
        // six, written root side first.
        private static string BuildHitPath(Transform hit, GameObject root)
        {
            List<string> names = new List<string>(6);
            Transform stop = root != null ? root.transform : null;

            for (Transform current = hit; current != null; current = current.parent)
            {
                names.Add(current.name);

                // With no root, or a deep hit, only the six names nearest the collider are kept.
                // For example, Wall/Beam/Collider becomes "Wall/Beam/Collider" after the reverse.
                if (current == stop || names.Count >= 6) break;
            }

            names.Reverse();

            return string.Join("/", names);
        }

        private static Camera GetCamera()
        {
            // Camera.main, else the camera below the game camera.
            Camera camera = Camera.main;

            // The search includes inactive children.
            if (camera == null && GameCamera.instance != null) camera = GameCamera.instance.GetComponentInChildren<Camera>(true);

            return camera;
        }

        private static Vector2 GetPointerPosition()
        {
            // Under a locked cursor the mouse position points at nothing on screen, so the
            // ray goes through the screen's centre instead.
            if (Cursor.lockState == CursorLockMode.Locked) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

            return Input.mousePosition;
        }
    }
}
