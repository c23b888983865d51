/*
 * Abstract base for pages that act on one release chosen by the ReleaseId query-string argument.
 * It loads the release model on first use and reports that release's application id through
 * ISecuredByApplicationShim.
 */
using System;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    internal abstract class ReleasePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<ReleaseModel> releaseModel;

        protected ReleasePage() : base()
        {
            // The model is built lazily because ReleaseId is still 0 during construction. It is
            // read from the query string only after construction, so the lambda must run later.
            this.releaseModel = new Lazy<ReleaseModel>(() => new ReleaseModel(this.ReleaseId));
        }

        [QueryStringArgument]
        public int ReleaseId { get; set; }
        protected ReleaseModel ReleaseModel => this.releaseModel.Value;

        int? ISecuredByApplicationShim.ApplicationId => this.releaseModel.Value.Release.Application_Id;
    }
}
