// Stand-in for BepInEx (a small working replacement, written from the callers): a key combination,
// a main key and the modifiers held with it, as kept in a config file ("F9 + LeftControl").
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        /// <summary>
        /// No key: never down, written "None".
        /// </summary>
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }

        /// <summary>
        /// Without None, the main key or a repeated key; none at all when the main key is None.
        /// </summary>
        public IEnumerable<KeyCode> Modifiers
        {
            get { return modifiers ?? Enumerable.Empty<KeyCode>(); }
        }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (mainKey == KeyCode.None || modifiers == null ? new KeyCode[0] : modifiers)
                .Where(key => key != KeyCode.None && key != mainKey)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// True on the frame the main key went down while every modifier is held.
        /// </summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The text form: "None" or "" gives Empty; otherwise key names joined by "+", the main key
        /// first. Throws FormatException on a name that is no KeyCode.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0 || trimmed.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return Empty;
            }

            var keys = new List<KeyCode>();
            foreach (string part in trimmed.Split('+'))
            {
                string name = part.Trim();
                // Numbers are no key names, though Enum.TryParse takes them.
                if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-'
                    || !Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                {
                    throw new FormatException("\"" + name + "\" is no key name in the shortcut \"" + text + "\".");
                }
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "None";
            }
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>
        /// Same main key and the same modifiers, in any order.
        /// </summary>
        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey
                && Modifiers.Count() == other.Modifiers.Count()
                && !Modifiers.Except(other.Modifiers).Any();
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode modifier in Modifiers)
            {
                hash ^= ((int)modifier + 1) * 397;
            }
            return hash;
        }
    }
}
