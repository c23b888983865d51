/*
 * Builds the picker for choosing which deployables a release includes. Each constructor loads the
 * application's own and imported deployables, works out the starting selection, and passes
 * everything to InitializeCommon. InitializeCommon gives a Knockout client script its arguments
 * through GetInputArguments. The script is handed the hidden input's selector and writes the
 * user's choices into that field as XML. On postback, GetReleaseDeployables parses that XML into
 * API objects. ReleaseDeployableData holds the starting choice for one deployable, while
 * DeployableData and ApplicationReleaseData shape the arguments sent to the script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    internal sealed class ReleaseDeployablesPicker : Div
    {
        /// <summary>
        /// IsIdRequired makes sure this control has an ID, because InitializeCommon passes "#" plus
        /// that ID to the script as the selector of the field it writes into.
        /// </summary>
        private readonly AhHiddenInput ctlDeployablesXml = new AhHiddenInput { IsIdRequired = true };
        /// <summary>
        /// EntryPoint names the client-side function that the container starts, with the arguments
        /// built in InitializeCommon.
        /// </summary>
        private readonly KnockoutContainer dp = new KnockoutContainer(typeof(ReleaseDeployablesPicker))
        {
            EntryPoint = "ReleaseDeployablesPicker.Init"
        };

        /// <summary>
        /// Used when editing an existing release: the starting selection is the release's saved
        /// deployable rows, converted one for one.
        /// </summary>
        public ReleaseDeployablesPicker(Releases_Extended release, IEnumerable<ReleaseDeployables_Extended> releaseDeployables)
        {
            using (var context = new Data.DB.Context())
            {
                var deployables = context.Applications_GetDeployables(release.Application_Id).ToList();
                var importedDeployables = context.Applications_GetImportedDeployables(release.Application_Id).ToList();
                this.InitializeCommon(release.Application_Id, releaseDeployables.Select(ReleaseDeployableData.Create), deployables, importedDeployables);
            }
        }

        /// <summary>
        /// Used for a new release. The starting selection depends on the template's
        /// DefaultDeployableOption, and with no template the choices are copied from the most
        /// recent release.
        /// </summary>
        public ReleaseDeployablesPicker(int applicationId, ReleaseTemplate template = null)
        {
            List<Deployables_Extended> deployables;
            List<DeployablesImported_Extended> importedDeployables;
            using (var context = new Data.DB.Context())
            {
                deployables = context.Applications_GetDeployables(applicationId).ToList();
                importedDeployables = context.Applications_GetImportedDeployables(applicationId).ToList();

                // With a null template, both "?." comparisons are false, so control falls through
                // to the final else branch.
                if (template?.DefaultDeployableOption == BuildMaster.Applications.DefaultDeployableOption.SpecificVersions)
                {
                    // Create returns null when a template name matches no deployable. Those nulls
                    // are dropped, so releaseDeployables holds no null items.
                    var releaseDeployables = template.Deployables
                        .Select(d => ReleaseDeployableData.Create(d, deployables, importedDeployables))
                        .Where(rd => rd != null)
                        .ToList();
                    this.InitializeCommon(applicationId, releaseDeployables, deployables, importedDeployables);
                    return;
                }
                else if (template?.DefaultDeployableOption == BuildMaster.Applications.DefaultDeployableOption.FromPreviousReleaseWithTemplate)
                {
                    // Takes the first release, in the order Releases_GetReleasesSlim returns them,
                    // whose template name matches case-insensitively. If none matches, a null
                    // Release_Id is passed on.
                    var lastDeployedReleaseNumber = context.Releases_GetReleasesSlim(applicationId)
                        .FirstOrDefault(r => string.Equals(r.ReleaseTemplate_Name, template.Name, StringComparison.OrdinalIgnoreCase));
                    var releaseDeployables = context.Releases_GetReleaseDeployables(applicationId, lastDeployedReleaseNumber?.Release_Id)
                        .Select(d => ReleaseDeployableData.Create(d))
                        .ToList();
                    this.InitializeCommon(applicationId, releaseDeployables, deployables, importedDeployables);
                    return;
                }
                else
                {
                    // Takes the first release returned for the application, or null if it has
                    // none.
                    var mostRecentRelease = context.Releases_GetReleasesSlim(applicationId, null, 1).FirstOrDefault();
                    var releaseDeployables = context.Releases_GetReleaseDeployables(applicationId, mostRecentRelease?.Release_Id)
                        .Select(d => ReleaseDeployableData.Create(d))
                        .ToList();
                    this.InitializeCommon(applicationId, releaseDeployables, deployables, importedDeployables);
                }
            }
        }

        /// <summary>
        /// Runs at the end of every constructor. The anonymous object is built only when the
        /// container invokes the lambda. The deployables sequence is lazy, so each DeployableData
        /// is created as that object is enumerated.
        /// </summary>
        private void InitializeCommon(int applicationId, IEnumerable<ReleaseDeployableData> releaseDeployables, IList<Deployables_Extended> deployables, IList<DeployablesImported_Extended> importedDeployables)
        {
            this.Class = "release-deployables-container";

            // Dependency rows are fetched once here and shared by every DeployableData, rather
            // than queried per deployable.
            var dependencies = DB.Applications_GetDeployableDependencies(applicationId);

            // The applications list holds each distinct source application of the imported
            // deployables, followed by the current application. For example, imports from
            // applications 7, 7 and 9 in application 3 give 7, 9, 3. Each entry loads its own
            // release list.
            this.dp.GetInputArguments = c => new
            {
                id = c.ID,
                input = "#" + this.ctlDeployablesXml.ID,
                applicationId = applicationId,
                deployables = deployables
                    .Select(dep => new DeployableData(dep, releaseDeployables, dependencies))
                    .Concat(importedDeployables.Select(importedDep => new DeployableData(importedDep, releaseDeployables, dependencies))),
                applications = importedDeployables.Select(dep => dep.ImportedFrom_Application_Id)
                    .Distinct()
                    .Concat(new[] { applicationId })
                    .Select(id => new ApplicationReleaseData(id))
            };

            // Both controls must be added to this control's children so that they render.
            this.Controls.Add(this.dp, this.ctlDeployablesXml);
        }

        /// <summary>
        /// An empty or whitespace field yields no items. Otherwise every ReleaseDeployable element
        /// anywhere in the XML becomes one item. A missing Deployable_Id attribute makes the int
        /// cast throw, while the nullable casts turn missing attributes into null. The parse
        /// happens at call time, but the attribute conversion waits until the result is enumerated.
        /// </summary>
        public IEnumerable<API.Releases.ReleaseDeployable> GetReleaseDeployables()
        {
            if (string.IsNullOrWhiteSpace(this.ctlDeployablesXml.Value))
                return Enumerable.Empty<API.Releases.ReleaseDeployable>();
            return XDocument.Parse(this.ctlDeployablesXml.Value).Descendants("ReleaseDeployable").Select(d => new API.Releases.ReleaseDeployable(
                deployableId: (int)d.Attribute("Deployable_Id"),
                referencedApplicationId: (int?)d.Attribute("Referenced_Application_Id"),
                referencedReleaseNumber: (string)d.Attribute("Referenced_Release_Number")
            ));
        }

        /// <summary>
        /// One selectable release in the script's arguments. text joins name and status, so name
        /// "2.1" with status "Active" gives "2.1 (Active)".
        /// </summary>
        private sealed class ReleaseData
        {
            public ReleaseData(Releases_Slim release)
            {
                this.number = release.Release_Number;
                this.name = release.Release_Name;
                this.applicationId = release.Application_Id;
                this.status = release.ReleaseStatus_Name;
                this.text = this.name + " (" + this.status + ")";
            }

            public string number { get; }
            public string name { get; }
            public int applicationId { get; }
            public string status { get; }
            public string text { get; }
        }

        private sealed class ApplicationReleaseData
        {
            public ApplicationReleaseData(int applicationId)
            {
                this.applicationId = applicationId;
                // Queries the database once per ApplicationReleaseData, through the static DB
                // rather than a caller's context.
                this.releases = DB.Releases_GetReleasesSlim(applicationId: applicationId).Select(rel => new ReleaseData(rel)).ToList();
            }

            public int applicationId { get; }
            public List<ReleaseData> releases { get; }

        }

        /// <summary>
        /// One deployable as sent to the script. For an imported deployable, applicationId and
        /// applicationName are those of the application it was imported from, not the current one.
        /// </summary>
        private sealed class DeployableData
        {
            public DeployableData(DeployablesImported_Extended deployable, IEnumerable<ReleaseDeployableData> releaseDeployables, IEnumerable<DeployableDependencies> dependencies)
            {
                this.id = deployable.Deployable_Id;
                this.name = deployable.Deployable_Name;
                this.applicationId = deployable.ImportedFrom_Application_Id;
                this.applicationName = deployable.ImportedFrom_Application_Name;
                this.InitializeCommon(id, releaseDeployables, dependencies);
            }
            public DeployableData(Deployables_Extended deployable, IEnumerable<ReleaseDeployableData> releaseDeployables, IEnumerable<DeployableDependencies> dependencies)
            {
                this.id = deployable.Deployable_Id;
                this.name = deployable.Deployable_Name;
                this.applicationId = deployable.Application_Id;
                this.applicationName = deployable.Application_Name;
                this.InitializeCommon(id, releaseDeployables, dependencies);
            }

            /// <summary>
            /// dependentDeployableIds lists the deployables that depend on this one: rows whose
            /// DependsOn_Deployable_Id equals this id. The three selection fields stay null when
            /// the deployable is not in the starting selection, and if the selection lists it
            /// twice, only the first entry is used.
            /// </summary>
            private void InitializeCommon(int deployableId, IEnumerable<ReleaseDeployableData> releaseDeployables, IEnumerable<DeployableDependencies> dependencies)
            {
                this.dependentDeployableIds = dependencies
                    .Where(d => d.DependsOn_Deployable_Id == deployableId)
                    .Select(d => d.Deployable_Id)
                    .ToList();

                var releaseDeployableData = releaseDeployables.FirstOrDefault(rd => rd.DeployableId == deployableId);
                if (releaseDeployableData != null)
                {
                    this.inclusionTypeCode = releaseDeployableData.InclusionTypeCode;
                    this.referencedReleaseNumber = releaseDeployableData.ReferencedReleaseNumber;
                    this.referencedApplicationId = releaseDeployableData.ReferencedApplicationId;
                }
            }

            public int id { get; }
            public string name { get; }
            public int applicationId { get; }
            public string applicationName { get; }
            public List<int> dependentDeployableIds { get; private set; }
            public string inclusionTypeCode { get; private set; }
            public string referencedReleaseNumber { get; private set; }
            public int? referencedApplicationId { get; private set; }
        }

        /// <summary>
        /// Starting choice for one deployable. The private constructor means instances come only
        /// from the Create overloads.
        /// </summary>
        private sealed class ReleaseDeployableData
        {
            public static ReleaseDeployableData Create(ReleaseDeployables_Extended rd)
            {
                return new ReleaseDeployableData
                {
                    DeployableId = rd.Deployable_Id,
                    InclusionTypeCode = rd.InclusionType_Code,
                    ReferencedReleaseNumber = rd.Referenced_Release_Number,
                    ReferencedApplicationId = rd.Referenced_Application_Id
                };
            }

            public static ReleaseDeployableData Create(DeployablesImported_Extended d, string referencedReleaseNumber)
            {
                return new ReleaseDeployableData
                {
                    DeployableId = d.Deployable_Id,
                    InclusionTypeCode = "R",
                    ReferencedReleaseNumber = referencedReleaseNumber,
                    ReferencedApplicationId = d.ImportedFrom_Application_Id
                };
            }

            /// <summary>
            /// Resolves a template entry by name. A name containing "::" is split at the first
            /// occurrence only, so "Shared::Web::Api" gives application "Shared" and deployable
            /// "Web::Api", matched among imported deployables. Any other name is matched among the
            /// application's own deployables. Both comparisons ignore case, and null is returned
            /// when nothing matches.
            /// </summary>
            public static ReleaseDeployableData Create(ReleaseDeployableTemplate t, IList<Deployables_Extended> deployables, IList<DeployablesImported_Extended> imported)
            {
                var releaseNameParts = t.Name.Split(new[] { "::" }, 2, StringSplitOptions.None);
                if (releaseNameParts.Length == 2)
                {
                    var d = imported.FirstOrDefault(imp => imp.ImportedFrom_Application_Name.Equals(releaseNameParts[0], StringComparison.OrdinalIgnoreCase)
                        && imp.Deployable_Name.Equals(releaseNameParts[1], StringComparison.OrdinalIgnoreCase));
                    if (d == null)
                        return null;

                    // Imported deployables always get "R" and reference their source application,
                    // whether or not the template gives a release number.
                    return new ReleaseDeployableData
                    {
                        DeployableId = d.Deployable_Id,
                        ReferencedApplicationId = d.ImportedFrom_Application_Id,
                        InclusionTypeCode = "R",
                        ReferencedReleaseNumber = t.ReferencedReleaseNumber
                    };
                }

                var d1 = deployables.FirstOrDefault(d => d.Deployable_Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                if (d1 == null)
                    return null;

                // Own deployables get "I" when the template gives no release number, and "R" when
                // it does.
                return new ReleaseDeployableData
                {
                    DeployableId = d1.Deployable_Id,
                    ReferencedApplicationId = null,
                    InclusionTypeCode = t.ReferencedReleaseNumber == null ? "I" : "R",
                    ReferencedReleaseNumber = t.ReferencedReleaseNumber
                };
            }

            private ReleaseDeployableData()
            {
            }

            public int DeployableId { get; private set; }
            public string InclusionTypeCode { get; private set; }
            public string ReferencedReleaseNumber { get; private set; }
            public int? ReferencedApplicationId { get; private set; }
        }
    }
}
