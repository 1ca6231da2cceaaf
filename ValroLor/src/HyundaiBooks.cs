/*
 * Holds in memory the records of parts catalogues: a catalogue's details, its coverage status, its
 * assemblies and their part rows. The only behaviour is shallow copying and labels derived from
 * stored fields.
 */
namespace ValroLor {
    internal sealed class HyundaiCatalogueInfo {
        internal int Id, Priority, AssemblyCount, RowCount;
        internal string Code, MachineType, Series, Model, Variant, ModelDisplay, SerialRange;
        internal string Label, RevisionRaw, CategoryPath;
        /// <summary>
        /// MemberwiseClone copies every field. Strings are shared, not duplicated, and strings
        /// cannot be changed.
        /// </summary>
        internal HyundaiCatalogueInfo Copy() { return (HyundaiCatalogueInfo)MemberwiseClone(); }
    }

    internal sealed class HyundaiCoverage {
        internal int CatalogueId, ObservedGroupCount, FailedGroupCount;
        internal string Status, Reason;
        internal bool ScopeUnknown;
        internal HyundaiCoverage Copy() { return (HyundaiCoverage)MemberwiseClone(); }
    }

    internal sealed class HyundaiAssemblyInfo {
        internal int Id, CatalogueId, RowCount;
        internal long FirstRow;
        internal string System, GroupNumber, Title, AssemblyKey, State, Reason;
        internal string SourceSystemCode;
        /// <summary>
        /// Joins the key and title with a space, e.g. "A12 Engine".
        /// </summary>
        internal string Label { get { return AssemblyKey + " " + Title; } }
    }

    internal sealed class HyundaiBookRow {
        internal long RowId;
        internal int AssemblyId, CatalogueId, PositionKind, Flags, SourceTableIndex, SourceRowIndex;
        internal string PartId, Position, Quantity, RowName, Comment, RawNumber, Number, Description;
        internal string AssemblyKey, GroupNumber, GroupTitle, MachineType, Model;
        internal string CatalogueCode, CatalogueLabel;
        internal string ObservationId, RowType, SourceFile, PositionRaw, QtyRaw;
        internal string DescriptionRaw, AnnotationRaw, PartNumberFlag, SerialApplicabilityRaw;
        internal string NoteText;
        /// <summary>
        /// An empty string still counts as a part; only null means none.
        /// </summary>
        internal bool HasPart { get { return PartId != null; } }
        /// <summary>
        /// Falls back to Description only when RowName is exactly "", so a null RowName returns
        /// null.
        /// </summary>
        internal string Name { get { return RowName == "" ? Description : RowName; } }
    }
}
