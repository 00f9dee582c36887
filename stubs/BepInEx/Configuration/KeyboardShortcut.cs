// Stand-in for a config-bindable key combination: a main key plus modifier keys, read from the engine's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A main key and the modifier keys that must be held with it. Written to the .cfg file as
    /// "Main + Modifier + ..." (empty for no key).
    /// </summary>
    public struct KeyboardShortcut
    {
        /// <summary>No key: never down.</summary>
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey => _mainKey;

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            return _mainKey != KeyCode.None && Input.GetKeyDown(_mainKey) && Modifiers.All(Input.GetKey);
        }

        internal string Serialize()
        {
            if (_mainKey == KeyCode.None)
                return string.Empty;
            return string.Join(" + ", new[] { _mainKey }.Concat(Modifiers));
        }

        /// <summary>Reads "Main + Modifier + ..."; an empty text is <see cref="Empty"/>.</summary>
        internal static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Empty;
            KeyCode[] keys = text.Split('+')
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true))
                .ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
