using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static CIServerBuilds_Extended CIServerBuilds_GetBuild(int? secureResourceId, string ciBuildId) => Context.Default.CIServerBuilds_GetBuild(secureResourceId, ciBuildId);
    public static List<CIServerBuilds_Extended> CIServerBuilds_GetBuilds(int? secureResourceId, int? count) => Context.Default.CIServerBuilds_GetBuilds(secureResourceId, count);
    public static Task<List<CIServerBuilds_Extended>> CIServerBuilds_GetBuildsAsync(int? secureResourceId, int? count) => Context.Default.CIServerBuilds_GetBuildsAsync(secureResourceId, count);

    partial class Context
    {
        public CIServerBuilds_Extended CIServerBuilds_GetBuild(int? secureResourceId, string ciBuildId) => this.Rows<CIServerBuilds_Extended>("CIServerBuilds_GetBuild", secureResourceId, ciBuildId).FirstOrDefault();
        /// <summary>Newest first; count caps the list.</summary>
        public List<CIServerBuilds_Extended> CIServerBuilds_GetBuilds(int? secureResourceId, int? count) => this.Rows<CIServerBuilds_Extended>("CIServerBuilds_GetBuilds", secureResourceId, count);
        public Task<List<CIServerBuilds_Extended>> CIServerBuilds_GetBuildsAsync(int? secureResourceId, int? count) => this.RowsAsync<CIServerBuilds_Extended>("CIServerBuilds_GetBuilds", secureResourceId, count);
    }
}
