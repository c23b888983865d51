namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>
    /// Implemented by handlers that check the current user's privileges themselves, in place of their
    /// <c>SecuredTaskRequired</c> attributes; throws <see cref="SecuredTaskDeniedException"/> when denied.
    /// </summary>
    internal interface IPrivilegesValidator
    {
        void ValidatePrivileges();
    }
}
