// Stand-in for BepInEx 5 (BepInEx.Configuration.KeyboardShortcut): a key setting, read through
// the engine's Input and saved as text like "F9" or "None".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        /// <summary>
        /// True in the frame that the main key goes down; never for None.
        /// </summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey); }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());
        }

        /// <summary>
        /// Reads the text written by ToString; throws on a name that is not a key.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split('+')
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true))
                .ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut && ((KeyboardShortcut)obj).MainKey == MainKey &&
                   ((KeyboardShortcut)obj).Modifiers.SequenceEqual(Modifiers);
        }

        public override int GetHashCode() { return (int)MainKey; }
    }
}
