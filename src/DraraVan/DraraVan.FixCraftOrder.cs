using Together;

namespace DraraVan
{
    // The host logs each craft's outcome in order, so a refused or doubled craft can be traced.
    internal static class FixCraftOrder
    {
        internal static long Committed, Refused;

        internal static void LogResult(NetBody crafter, Recipe recipe, bool ok, string reason)
        {
            if (ok) Committed++; else Refused++;
            if (log.verbose) log.l($"[craft] {crafter} recipe {(recipe != null ? recipe.index.ToString() : "?")} {(ok ? "ok" : "refused")} {reason}");
        }
    }
}
