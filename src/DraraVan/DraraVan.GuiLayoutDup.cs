/*
 * Lets a caller drop repeated calls. Allow returns true for the first call in each pair of
 * Time.frameCount and Event.current type, and false for the rest. Each rejected call is counted in
 * Skip, a running total shown in the summary.
 */
using UnityEngine;

namespace DraraVan
{
    // Lets only the first call per frame and event type through.
    internal static class FixGuiLayout
    {
        internal static long Skip;
        private static int _frame = -1;
        private static int _event = int.MinValue;
        private static int _count;

        internal static string Evidence()
        {
            return "guiHud=" + Skip;
        }

        internal static bool Allow()
        {
            int frame = Time.frameCount;
            // No current event maps to -1, which forms its own bucket.
            int evt = Event.current == null ? -1 : (int)Event.current.type;
            if (frame != _frame || evt != _event)
            {
                _frame = frame;
                _event = evt;
                _count = 0;
            }
            _count++;
            if (_count == 1)
            {
                return true;
            }
            Skip++;
            return false;
        }
    }
}
