/*
 * Identifies one verification requirement for a build at a named pipeline stage, copying the
 * build's ids, names and numbers from a Builds_Extended row when constructed. Equality, ordering
 * and hashing depend only on BuildId, RequirementId and PipelineStageName. The application,
 * release and number fields serve only the text form. All properties are get-only, so an instance
 * doesn't change after construction.
 */
using System;
using Privobex.BuildMaster.Data.Tables;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class VerificationId : IEquatable<VerificationId>, IComparable<VerificationId>, IComparable
    {
        public VerificationId(Builds_Extended build, string stageName, int requirementId)
        {
            this.RequirementId = requirementId;
            this.ApplicationId = build.Application_Id;
            this.BuildId = build.Build_Id;
            this.ReleaseId = build.Release_Id;
            this.ApplicationName = build.Application_Name;
            this.ReleaseNumber = build.Release_Number;
            this.BuildNumber = build.Build_Number;
            this.PipelineStageName = stageName;
        }

        public int RequirementId { get; }
        public int ApplicationId { get; }
        public int BuildId { get; }
        public int? ReleaseId { get; }
        public string ApplicationName { get; }
        public string ReleaseNumber { get; }
        public string BuildNumber { get; }
        public string PipelineStageName { get; }

        /// <summary>
        /// Orders by BuildId, then RequirementId, then stage name using culture-sensitive
        /// string.Compare, with null names treated as empty. A null other returns 1, so null sorts
        /// before any instance.
        /// </summary>
        public int CompareTo(VerificationId? other)
        {
            if (ReferenceEquals(this, other))
                return 0;
            if (other == null)
                return 1;

            int result = this.BuildId.CompareTo(other.BuildId);
            if (result != 0)
                return result;

            result = this.RequirementId.CompareTo(other.RequirementId);
            if (result != 0)
                return result;

            return string.Compare(this.PipelineStageName ?? string.Empty, other.PipelineStageName ?? string.Empty);
        }

        /// <summary>
        /// A null argument or one of another type throws ArgumentException instead of being
        /// ordered.
        /// </summary>
        int IComparable.CompareTo(object? obj)
        {
            if (obj is not VerificationId other)
                throw new ArgumentException();

            return this.CompareTo(other);
        }

        public bool Equals(VerificationId? other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other == null)
                return false;
            // Stage names match here ordinally and case-sensitively.
            return this.BuildId == other.BuildId && this.RequirementId == other.RequirementId && string.Equals(this.PipelineStageName, other.PipelineStageName);
        }

        public override bool Equals(object? obj) => this.Equals(obj as VerificationId);

        /// <summary>
        /// BuildId 1 and RequirementId 2 give 16777216 | 131072 = 16908288 before the XOR. Bits
        /// shifted past 32 are dropped, so BuildId adds only its low 8 bits and overlaps
        /// RequirementId's bits.
        /// </summary>
        public override int GetHashCode() => ((BuildId << 24) | (RequirementId << 16)) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(PipelineStageName);

        /// <summary>
        /// Joins with colons, for example "App:1.0:3:Deploy:7".
        /// </summary>
        public override string ToString() => string.Join(':', ApplicationName, ReleaseNumber, BuildNumber, PipelineStageName, RequirementId);
    }
}
