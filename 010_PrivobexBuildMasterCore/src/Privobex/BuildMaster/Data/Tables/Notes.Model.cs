/*
 * Adapts generated rows to model types: release and build note rows implement INoteData by
 * renaming their sequence columns, BuildPromotionApprovals exposes Approved_Date as Received_Date,
 * and Builds_Extended forwards RejectAsync to BuildModel, passing itself.
 */
using Privobex.BuildMaster.DataModels;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class ReleaseNotes_Extended : INoteData
    {
        int INoteData.Sequence => this.ReleaseNote_Sequence;
    }

    partial class BuildNotes_Extended : INoteData
    {
        int INoteData.Sequence => this.BuildNote_Sequence;
        /// <summary>
        /// Build notes also supply Build_Id explicitly.
        /// </summary>
        int? INoteData.Build_Id => this.Build_Id;
    }

    partial class BuildPromotionApprovals
    {
        /// <summary>When the approval was given.</summary>
        public System.DateTime Received_Date => this.Approved_Date;
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Builds_Extended
    {
        /// <summary>Rejects the build (see <see cref="BuildModel.RejectAsync"/>).</summary>
        public System.Threading.Tasks.Task RejectAsync(string comments, DB.Context db) => BuildModel.RejectAsync(this, comments, db);
    }
}
