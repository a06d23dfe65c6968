using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Hides the RTS camera's own on-screen messages by holding
    /// <c>Utility.ShouldDisplayMessage</c> false while the camera is up.
    ///
    /// Reflection, and every step guarded, because the assembly that declares
    /// the switch is not ours to reference.
    /// </summary>
    public sealed class RtsCameraNotices
    {
        public const string SharedUtility = "MissionSharedLibrary.Utilities.Utility";
        public const string DisplaySwitch = "ShouldDisplayMessage";
        readonly List<KeyValuePair<PropertyInfo, bool>> _found;
        RtsCameraNotices(List<KeyValuePair<PropertyInfo, bool>> found) { _found = found; }
        public int Held { get { return _found.Count; } }
        /// <summary>
        /// Assemblies that are null, that lack the type or property, or whose access throws are
        /// skipped without error. Held counts the switches captured.
        /// </summary>
        public static RtsCameraNotices Hold(IEnumerable<Assembly> assemblies)
        {
            if (assemblies == null) throw new ArgumentNullException("assemblies");
            var found = new List<KeyValuePair<PropertyInfo, bool>>();
            foreach (var asm in assemblies)
            {
                try
                {
                    var p = asm == null ? null : asm.GetType(SharedUtility, false)
                        ?.GetProperty(DisplaySwitch, BindingFlags.Public | BindingFlags.Static);
                    if (p == null) continue;
                    // The old value is read before writing false, so Release can restore it. If
                    // the write throws, nothing is recorded for that assembly.
                    bool was = (bool)p.GetValue(null);
                    p.SetValue(null, false);
                    found.Add(new KeyValuePair<PropertyInfo, bool>(p, was));
                }
                catch (Exception) { }
            }
            return new RtsCameraNotices(found);
        }
        /// <summary>Puts each switch back as it was. Safe to call once; no-op after.</summary>
        public void Release()
        {
            // Restores in reverse order. If the same switch was captured twice, the first entry
            // holds the real original and the later one holds false. Writing the first entry last
            // leaves the original in place.
            for (int i = _found.Count - 1; i >= 0; i--)
            {
                try { _found[i].Key.SetValue(null, _found[i].Value); }
                catch (Exception) { }
            }
            // Cleared so a second Release writes nothing.
            _found.Clear();
        }
    }

}
