// Stands in for the extension's gate requirements: a build is promoted to the stage only once it has an artifact of the given name
// (the validator runner checks it on each active build and records whether it is met).
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;

namespace ExtensionStandIn.PrivobexCore.Requirements;

[DisplayName("Artifact Exists")]
[Description("Requires the build to have an artifact of the given name.")]
public sealed class ArtifactRequirement : PromotionRequirement
{
    [Persistent]
    [Required]
    [DisplayName("Artifact name")]
    public string ArtifactName { get; set; }

    public override RichDescription GetDescription() => new("Build has artifact ", new Hilite(this.ArtifactName));

    public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
    {
        if (context.BuildId is not int buildId)
            return new(PromotionRequirementState.Error, new("No build to check."));

        return await DB.Artifacts_GetArtifactByBuildIdAsync(buildId, this.ArtifactName) != null
            ? new(PromotionRequirementState.Met, new("Build ", new Hilite(context.BuildNumber), " has artifact ", new Hilite(this.ArtifactName), "."))
            : new(PromotionRequirementState.Unsatisfied, new("Build ", new Hilite(context.BuildNumber), " has no artifact ", new Hilite(this.ArtifactName), " yet."));
    }
}
