/*
 * Lists every raft as a table row with its repository description and browse, export and delete
 * links, plus buttons to create or import a raft, and serves a raft as a zip download. For each
 * row, TryGetRaftRepo turns the stored configuration into a repository, and a failure becomes an
 * error shown in that row instead of breaking the page. The loop also sets the flags that decide
 * which warning boxes appear. The nested download handler, reached through each row's export link,
 * checks the caller's right to manage rafts, loads the raft, writes it as a zip into a temporary
 * stream and copies that stream to the response with a known length.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [CanonicalUrl("/rafts")]
    [PageTitle("Rafts Overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
    internal sealed class ListRaftsPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListRaftsPage>();

        protected override void CreateChildControls()
        {
            // Runs before the loop creates any RaftId values, so every id built below comes after
            // the cache reset.
            RaftId.InvalidateCache();

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Details", new StyledTableHeaderCell())
            );

            // Turns true once any listed raft's id is the default one and stays false when there
            // are no rafts; the missing-Default error box below shows only while it is false.
            var noDefaultRaft = false;
            var rafts = DB.Rafts_GetRafts();

            // Counts listed rafts, so the advanced-feature warning shows only when exactly one
            // raft exists and it is the default.
            var index = 0;
            foreach(var raft in rafts)
            {
                index++;
                // This id carries the name as well and feeds the edit link and the default check;
                // the action links below use id-only RaftId values.
                var raftId = new RaftId(raft.Raft_Id, raft.Raft_Name);
                // A bad configuration does not throw here: the row gets either a repository or the
                // exception to display.
                var (raftRepository, error) = TryGetRaftRepo(raft);

                var nameCell = new StyledTableCell(
                    new ModalHyperLink($"{EditRaftPage.BuildUrl(raftId)}", raft.Raft_Name)
                );

                // Rows whose configuration failed to load show the exception message in an error
                // block in place of a description.
                object description = raftRepository != null 
                    ? new LiteralHtml(raftRepository.GetDescription().ToHtml(), false) 
                    : InfoBlock.Error("Error: ", new SimpleHtml.I(error?.Message));

                noDefaultRaft = noDefaultRaft || raftId.IsDefault;
                table.Rows.Add(
                    new StyledTableRow(
                        nameCell,
                        description,
                        new ActionButtonContainer(
                            new SimpleHtml.A(
                                ListRaftItemsPage.BuildUrl(new RaftId(raft.Raft_Id)),
                                "browse"
                            ), 
                            " | ",
                            new SimpleHtml.A(
                                DownloadRaftHandler.BuildUrl(new RaftId(raft.Raft_Id)),
                                "export as zip"
                            ),
                            " | ",
                            new ModalHyperLink(
                                DeleteRaftPage.BuildUrl(new RaftId(raft.Raft_Id)), 
                                "delete"
                            )
                        )
                    )
                );
            }

            // Every info box is always added; their Visible flags, set from the loop's results,
            // decide which ones render.
            this.MainContent.Add(
                new BreadcrumbBanner()
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { this.Title }
                },
                new ContentContainer(
                    new InfoBox(InfoBoxType.Warning, new SimpleHtml.H2("Rafts are an advanced feature"), "If you are just getting started with BuildMaster, you should revisit this feature once you've familiarized yourself with the other components.") { Visible = noDefaultRaft && index == 1 },
                    InfoBox.Info(
                        new SimpleHtml.P(
                            PrivobexDocsLink.Rafts("Raft Repositories"),
                            " are used to store your plans, scripts, pipelines, release templates, and other configuration."
                        )
                    ),
                    new InfoBox(InfoBoxType.Error, new SimpleHtml.H2("The \"Default\" raft does not exist"), new SimpleHtml.P("This can cause a lot of problems, as BuildMaster relies on a raft named \"Default\" for storing items that explicit specify a raft name. "), new SimpleHtml.P("Please ", new ModalHyperLink(SelectRaftTypePage.BuildUrl(), "Create a Raft"), " named \"Default\".")) { Visible = !noDefaultRaft },
                    new BorderBox(table),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new OpenModalButtonLink(ImportRaftPage.BuildUrl(), "Import Raft")
                        ),
                        new OpenModalButtonLink(SelectRaftTypePage.BuildUrl(), "Create Raft")
                    )
                )
            );

        }

        /// <summary>
        /// Exactly one slot of the result is non-null. A raft with no stored configuration is
        /// treated as database-backed; otherwise the persisted XML is deserialized in safe mode,
        /// and any exception is caught and returned so callers can show it per item.
        /// </summary>
        internal static (RaftRepository2?, Exception?) TryGetRaftRepo(Tables.Rafts raft)
        {
            if (raft.Raft_Configuration == null)
                return (new DatabaseRaftRepository2(raft.Raft_Id), null);
        
            try
            {
                var raftRepository = Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(raft.Raft_Configuration, inSafeMode: true);
                return (raftRepository, null);
            }
            catch(Exception ex)
            {
                return(null, ex);
            }
        }

        [CanonicalUrl("/handlers/download-raft")]
        [AlternateUrl("/api/rafts/download")]
        [AuthenticationNotRequired]
        public sealed class DownloadRaftHandler : SimpleAsyncHandler
        {
            [IdQueryStringArgument]
            public RaftId RaftId { get; set; }

            public static string BuildUrl(RaftId raftId) => HttpArgumentProvider.BuildUrl<DownloadRaftHandler>(new KeyValuePair<string, object>(nameof(RaftId), raftId));

            protected override async Task ProcessRequestAsync(AhHttpContext context)
            {
                // Users with a session and the Rafts_ManageRafts task skip this block. All others need a
                // Basic header whose user holds that task, or they get 400, 401 or 403.
                if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Rafts_ManageRafts))
                {
                    // A missing header becomes an empty string, which fails the Basic test and
                    // ends in the 401 below.
                    var authorization = (string)context.Request.Headers["Authorization"]
                        ?? string.Empty;

                    if (authorization.StartsWith("Basic "))
                    {
                        // Decodes the base64 text after "Basic " with the request's content
                        // encoding to get "user:password".
                        var credentials = context.Request.ContentEncoding.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length)));
                        // Splits at the first colon only, so "ops:pa:ss" gives "ops" and "pa:ss";
                        // text with no colon yields one token and a 400.
                        var tokens = credentials.Split(new char[] { ':' }, 2);
                        if (tokens.Length != 2)
                        {
                            throw new HttpException(400, "Invalid Basic credential.");
                        }

                        var user = WebSecurity.GetUser(tokens[0], tokens[1]);
                        if (user == null)
                        {
                            throw new HttpException(401, "Invalid username/password.");
                        }

                        var task = new ScopedTask(BuildMasterSecuredTask.Rafts_ManageRafts);
                        // A privilege value of zero or less means the user lacks the task.
                        if (UserContext.CurrentTaskChecker.FindPrivilege(user, ref task) <= 0)
                        {
                            throw new HttpException(403, "Cannot perform task.");
                        }
                    }
                    else
                    {
                        throw new HttpException(401, "Not authorized.");
                    }
                }

                // The raft is only loaded after the checks pass; the using declaration disposes it
                // when the method ends.
                using var sourceRaft = await Factory.CreateRaftAsync(this.RaftId);
                if (sourceRaft == null)
                    throw new HttpException(404, "Raft not found.");

                context.Response.Clear();
                context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + sourceRaft.RaftName + ".zip\"");
                context.Response.ContentType = MimeMapping.GetMimeMapping(".zip");

                // The whole zip is built before sending so its size is known for Content-Length.
                using var ms = TemporaryStream.Create(10_000);
                await sourceRaft.SaveToZipAsync(ms);
                // Rewinds after writing; without this, CopyToAsync would start at the end and send
                // nothing.
                ms.Position = 0;
                context.Response.BufferOutput = false;
                context.Response.AppendHeader("Content-Length", ms.Length.ToString());
                await ms.CopyToAsync(context.Response.OutputStream);
            }
        }
    }
}
