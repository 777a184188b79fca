using Together;

namespace DraraVan
{
    // A syringe mid-injection loses liquid locally before the host's write catches up. Begin notes the
    // liquid total the write starts from; End keeps the lower of the two so the write never refills it.
    internal static class FixSyringeHold
    {
        internal struct Snap
        {
            internal bool live;
            internal float ml;
        }

        internal static void Begin(SyncInfo si, out Snap snap)
        {
            snap = default;
            if (si == null || si.go == null || !si.go.TryGetComponent(out WaterContainerItem wci)) return;
            snap.live = true;
            snap.ml = wci.Total();
        }

        internal static void End(SyncInfo si, Snap snap)
        {
            if (!snap.live || si == null || si.go == null || !si.go.TryGetComponent(out WaterContainerItem wci)) return;
            float now = wci.Total();
            if (now <= snap.ml) return;
            float extra = now - snap.ml;
            for (int i = wci.stack.Count - 1; i >= 0 && extra > 0f; i--)
            {
                float take = UnityEngine.Mathf.Min(wci.stack[i].amount, extra);
                wci.stack[i].amount -= take;
                extra -= take;
            }
        }
    }
}
