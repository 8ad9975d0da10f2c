/*
 * Validate needs MSFS2024 or MSFS2020 and a loaded BGL catalog. It adds an instancing group on
 * MSFS2024 and a density group when any density entry counts static or animated objects.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Evtevik
{
    public static class Release
    {
        public static void CheckCatalog() { }
        public static void Validate(Product p, string root, string simulator)
        {
            if (simulator != "MSFS2024" && simulator != "MSFS2020") throw new Exception("The simulator version could not be identified.");
            if (RuntimeCatalog.Current == null) throw new Exception("The airport BGL analysis is missing.");
            if (simulator == "MSFS2024") Instancing.AddGroup(p);
            if (RuntimeCatalog.Current.Density.Values.Any(f => f.Static + f.Animated > 0)) Density.AddGroup(p);
        }
    }
}
