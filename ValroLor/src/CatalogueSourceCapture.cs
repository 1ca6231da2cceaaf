/*
 * Holds four strings that are set once in the constructor and exposed as readonly fields, with no
 * checks, so null or empty values pass through unchanged.
 */
namespace ValroLor {
    /// <summary>
    /// Immutable catalogue source inputs.
    /// </summary>
    internal sealed class CatalogueSourceCapture {
        internal readonly string Key;
        internal readonly string PackPath;
        internal readonly string LegacyProof;
        internal readonly string Workspace;

        internal CatalogueSourceCapture(
            string key, string pack, string proof, string workspace) {
            Key = key;
            PackPath = pack;
            LegacyProof = proof;
            Workspace = workspace;
        }
    }
}
