/*
 * Switches named child effects of a scene node on or off entirely through reflection. It calls the
 * node's FindChildren(string, string, bool, bool) with the name, an empty string, true and false.
 * For each child it writes the bool Emitting property, or Visible when there is no Emitting, and
 * returns how many children had a writable bool switch. Any exception is logged and yields 0.
 */
using System;
using System.Collections;
using System.Reflection;

namespace RenriMex.ModLoader
{
    /// <summary>Start (and stop) effects that are children of an item node. Switching sets
    /// Emitting, or Visible where there is no Emitting property.</summary>
    public static class ModFx
    {
        public static int Set(object node, string name, bool on)
        {
            if (node == null || string.IsNullOrEmpty(name)) return 0;
            try
            {
                var find = node.GetType().GetMethod("FindChildren",
                    new Type[] { typeof(string), typeof(string), typeof(bool), typeof(bool) });
                IEnumerable kids = find != null
                    ? find.Invoke(node, new object[] { name, "", true, false }) as IEnumerable
                    : null;
                // A node without that FindChildren overload, or one whose result is not
                // enumerable, switches nothing.
                if (kids == null) return 0;
                int n = 0;
                foreach (object o in kids)
                {
                    if (o == null) continue;
                    PropertyInfo pi = o.GetType().GetProperty("Emitting")
                        ?? o.GetType().GetProperty("Visible");
                    if (pi == null || pi.PropertyType != typeof(bool) || !pi.CanWrite) continue;
                    // The property is written only when its value differs, but the child is
                    // counted either way.
                    if (!object.Equals(pi.GetValue(o, null), on)) pi.SetValue(o, on, null);
                    n++;
                }
                return n;
            }
            catch (Exception ex)
            {
                AshLog.Warn("[fx] switching '" + name + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
        }
    }
}
