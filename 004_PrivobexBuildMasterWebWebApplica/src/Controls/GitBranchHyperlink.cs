/*
 * Renders a link to a Git branch's details page, with the branch name as its text and a small
 * inline image before it. One constructor takes the application, repository and branch names
 * directly. The other reads the same three values from an extended build row and delegates to the
 * first. The git-branch-link class is added only when the HTML is written.
 */
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class GitBranchHyperlink : A
{
    /// <summary>
    /// Uses the build's Application_Id, GitRepository_Name and GitBranch_Name, so a build row gives
    /// the same link as passing those values by hand.
    /// </summary>
    public GitBranchHyperlink(Builds_Extended build) : this(build.Application_Id, build.GitRepository_Name, build.GitBranch_Name)
    {
    }
    /// <summary>
    /// The base A gets its href from BranchDetailsPage.BuildUrl, which receives the numeric Id held
    /// inside applicationId, and takes branchName as its text.
    /// </summary>
    public GitBranchHyperlink(ApplicationId applicationId, string repositoryName, string branchName) : base(BranchDetailsPage.BuildUrl(applicationId.Id, repositoryName, branchName), branchName)
    {
        // Inserting at index 0 puts the image ahead of any content the base constructor added. The
        // empty Alt marks the image as decorative, so screen readers skip it.
        this.Controls.Insert(0, new Img
        {
            Alt = "",
            Src = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAACQAAAAyCAYAAAA0j3keAAAACXBIWXMAAA7EAAAOxAGVKw4bAAAAB3RJTUUH5gkLBCsokhRKAAAABlJJREFUWIW9mV9sU1Ucx3/n3D89Pd5729vb3tu70nalKRlskgzUjaW6BDOy0BiNOgyGoMGNB7IYhRCjJpDwgETREELwQROQGBNx8IDyoCY84PwTBw9jEk2GEsXhYGOOkdV1dvf40pbbctt1su6XnKR353t+57Pf/Z1zfj0FsFlvb69cX1+/XVXVr7xe721N05iiKIOhUOhgc3Pzg7CUtnLlyicJISMIIQYA9zRRFJmmaYcZY1zNYeLx+BOEEEcQe8MYs0Ag8GlNYTo7O2VCyAQUR+MfWZa/VBSljxByxR41jDELBoM9NQPSdb3XDqMoyuCqVasa8v179uxxBYPBAxzHFTSEkD+2bt3qqgmQLMsX4G5k7nR2di530qmqeiav4ziORaPRR2sCZM8dRVHOlNNFIpEUxpgBAEMIMa/Xu70WPHhubq7wwBj7u5zQsqxJhFDheWZmhq92kvb29mg4HH5DkqQvKKWDoigOyrJ8OhQKbTt27Fjxq/d4PNchFyFK6a+MMeTk1DCMffnk5jiOxWKxp6uB0XX9FZfLddtpO+E4jlFKLycSibbCAE3TDoFtBZmm+W6p06amplZRFKfgbq6l169fr88HY5rmQftiKNd4np9OJBJJAABYu3btCkEQipa1JEmfm6b5vGEYGz0ezwFRFKftDgKBwPvzwUSj0adKYURRvEMpvUAI+Znn+aI+SulIT0+PGwAA/H7/W/mEtYOV/i038EoqlfJWgtm7dy9HCLls9+Xz+T5Zs2ZNGACAMYbC4XAHpXQkr0EIMdM0txWcaJp2qFJ4EUKMUnqppaUlPl90VqxY8ZA9Ah6Pp99J19LS8gjP8xmb7vsigWEYB8udZZTS33bs2PHAfDAAAH6//6W8H4wxi0Qiz5bTSpL0tW2OOWzvFATharmBGOPJo0ePTlcDNDU15WKMAQBAbqsYKadljF3Lf56dncVFQJZlVToOqj7lTdOcwDnXlmXB7OzsugpAD+c/u93um7ic8H7MNM3veJ7P5iaEycnJ3R0dHfWlumg0+momk2nKP2OMTxUJ6urqdpbLIUmSBhcC5fP5PrOPJ4Rc03W9OxaLNcbj8XU+n++IPfEFQWCNjY2rawbU2toaIYTcsvvAGDOO45jTatY07d69bTGBAAASiUQbIeSmk7984ziOybL8kaODxQYCAEgmkzFK6Z9OPhFCLBAIHLXra5LUduvv778KAH+V68/t6EsHNDAwwGezWcOpDyEEjLGZJQXavHnzGsuywk59GGNwuVxXlhTo1q1br2WzWcc+jPFkQ0ND+dxc7KQOhULPVTqwZVk+fQ/kQiep1iKRSOrGjRvH7SWy3TiOA8MwKtdVixGhLVu2+DRN22cv+pyaLMvfOo2vulAvtba2tuVjY2OxdDodpJSqY2NjAmNsdV9fX2cmkwnmT3snE0UR6uvre4eGhipPUilCsixfbG1tbfL7/e9QSi+JojjL83yhsiw3rrRhjJlhGLur+q8rAfE8Py2KYraaSSvBeDyeDysxVP3KstksrVbrZBhj8Hq9JyYmJror6u5nkmpNEATQdX3/xMTEC/NpawqEMQZK6U/hcLhzdHT0zQU7qJRD1TaEEON5nlFKL6qq2n3y5ElhIQxFOYQxnq12IEIIBEHI8Dx/ZW5ubpTjuBm32z2OEBpSVfX88PDwQDqdhk2bNi2Ep9h0Xd9fTYQIIZO6rr+eTCZj/3+2ecwwjLcxxv/OByNJ0i/JZDJRKw4MAGCa5r7x8fHdlmUVXiFCCOzXL3mzLCvb3Nz8e62AoKmpKWY/d3JfmX8IBoO7TNPsVhTlWOnFgGNBvlgWDAYL1zEIIabr+vFSTUNDw0ZRFGfyumqvY/6XeTyeQgFOCLl29uxZ0UkXCATey+sWcmG1YLO/DlmWPy6nW7Zs2WMlN7E7asGDBaFo3yIVtMR+gUApda687hfI7XYXipJMJvN4V1eX4zeEdDr9omVZAFCo9oZrAQR1dXU7wbaCFEU5397ebpRodtlfLSHkeuH6bbEtlUp5XS7XbTuUKIo3FEU5IUnSYbfb/aP9ai93AdVbE5i8xWKxZ+argSG3Laiqeqq8p0W0eDzeRQi5We4sEwSB6br+wblz52r/81TeNmzYoJqm+bKiKN9IkpRxu91MUZSrfr//SDweb14Khv8Ay2PCerrDwmQAAAAASUVORK5CYII="
        });
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        // The class is added at render time, so it is present whichever constructor built the
        // link.
        this.Classes.Add("git-branch-link");
        base.WriteHtml(writer);
    }
}
