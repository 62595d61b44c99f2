using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assemble.Public.Data.Projects;

namespace Assemble.Desktop.Common.Models
{
    /// <summary>
    /// Identifies a model object of a view: its model version, source document and source id
    /// </summary>
    public class AssembleId : IEquatable<AssembleId>
    {
        /// <summary>
        /// Reads a cleansed instance row; a row without ModelVersionId belongs to the view's first
        /// selected model.
        /// </summary>
        public AssembleId(Dictionary<string, string> row, FederatedView view)
        {
            SourceId = row["SourceId"];
            SourceDocumentId = row["SourceDocumentId"];
            ModelVersionId = row.TryGetValue("ModelVersionId", out var versionId)
                ? long.Parse(versionId, CultureInfo.InvariantCulture)
                : view.SelectedModels.First().ActiveVersionId;
        }

        public string SourceId { get; }
        public string SourceDocumentId { get; }
        public long ModelVersionId { get; }
        /// <summary>
        /// The viewer's id of the object, unique across the view's models
        /// </summary>
        public string HoopViewerId => $"{ModelVersionId}:{SourceDocumentId}:{SourceId}";

        public bool Equals(AssembleId other) => other != null && ModelVersionId == other.ModelVersionId
            && SourceDocumentId == other.SourceDocumentId && SourceId == other.SourceId;
        public override bool Equals(object obj) => Equals(obj as AssembleId);
        public override int GetHashCode() => (ModelVersionId, SourceDocumentId, SourceId).GetHashCode();
    }
}
