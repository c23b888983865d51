/*
 * A modal-opening button link styled with the purple and default-hovered classes. Every
 * constructor applies those classes, and the group-name form points at the create-or-edit group
 * page for that group, using the name as its text.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

public class UserGroupButtonLink : OpenModalButtonLink
{
    public UserGroupButtonLink()
    {
        this.AddClasses();
    }
    public UserGroupButtonLink(string href, string text) : base(href, text)
    {
        this.AddClasses();
    }
    public UserGroupButtonLink(string groupName) : base(CreateOrEditGroupPage.BuildUrl(groupName), groupName)
    {
        this.AddClasses();
    }

    private void AddClasses()
    {
        this.Classes.Add("purple");
        this.Classes.Add("default-hovered");
    }
}
