using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    /// <summary>
    /// The origin claims recorded on the saved shipments, kept so the customs review can offer
    /// the arrangements and proof types already in use.
    /// </summary>
    public static class LandedOrigins
    {
        static List<LandedOriginClaim> proofs = new List<LandedOriginClaim>();

        public static IList<LandedOriginClaim> Proofs { get { return proofs; } }

        public static void LoadProofs(IEnumerable<LandedOriginClaim> claims)
        {
            proofs = (claims ?? new LandedOriginClaim[0]).Where(c => c != null).ToList();
        }
    }
}
