// Stand-in for Unity (UnityEngine): Transform and RectTransform, with positions from the parents
// (no rotation or scale) and a settable forward.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        internal void ResetLinks()
        {
            parentTransform = null;
            children = new List<Transform>();
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            parentTransform = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = world;
            }
        }

        public Vector3 position
        {
            get { return parentTransform != null ? parentTransform.position + localPosition : localPosition; }
            set { localPosition = parentTransform != null ? value - parentTransform.position : value; }
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        // True for the transform itself or any of its ancestors.
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        public int GetSiblingIndex()
        {
            // A transform with no parent gives 0 here, unlike Unity, which returns its index among
            // the scene's root objects.
            return parentTransform != null ? parentTransform.children.IndexOf(this) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            // On a transform with no parent this returns without moving it, unlike Unity, which
            // reorders it among the scene's root objects.
            if (parentTransform == null)
            {
                return;
            }
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        /// <summary>
        /// offsetMin and offsetMax are plain fields here, not tied to anchoredPosition and
        /// sizeDelta as they are in Unity.
        /// </summary>
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        // The rectangle in its own space, around the pivot.
        public Rect rect
        {
            // Width and height come from sizeDelta alone, unlike Unity, which also adds the anchor
            // span times the parent's size when anchorMin and anchorMax differ.
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta = new Vector2(size, sizeDelta.y);
            }
            else
            {
                sizeDelta = new Vector2(sizeDelta.x, size);
            }
        }

        // The rectangle on the screen: the parent's rectangle, the anchor point in it, the
        // anchored position, then the pivot. A rect with no RectTransform parent stands from the
        // screen's lower left corner.
        internal Rect ScreenRect()
        {
            Vector2 origin = Vector2.zero;
            if (parent is RectTransform up)
            {
                Rect area = up.ScreenRect();
                origin = new Vector2(area.xMin + anchorMin.x * area.width, area.yMin + anchorMin.y * area.height);
            }
            Vector2 at = origin + anchoredPosition;
            return new Rect(at.x - pivot.x * sizeDelta.x, at.y - pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        }
    }

    // Plain 2-D maths on a rect's screen position.
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return rect != null && rect.ScreenRect().Contains(screenPoint);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }
            Rect area = rect.ScreenRect();
            localPoint = new Vector2(screenPoint.x - area.xMin - rect.pivot.x * area.width,
                screenPoint.y - area.yMin - rect.pivot.y * area.height);
            return true;
        }
    }
}
