namespace Privobex.BuildMaster.Web.Security.UserDirectories
{
    /// <summary>A Windows logon name split into its domain and account: DOMAIN\account or account@domain.</summary>
    internal sealed class DomainId
    {
        private DomainId(string domain, string id)
        {
            this.Domain = domain;
            this.Id = id;
        }

        /// <summary>Null when the logon name has no domain part.</summary>
        public string Domain { get; }
        public string Id { get; }

        /// <summary>Null for an empty logon name.</summary>
        public static DomainId Parse(string logonUser)
        {
            if (string.IsNullOrWhiteSpace(logonUser))
                return null;

            int slash = logonUser.IndexOf('\\');
            if (slash >= 0)
                return new DomainId(logonUser[..slash], logonUser[(slash + 1)..]);

            int at = logonUser.LastIndexOf('@');
            if (at >= 0)
                return new DomainId(logonUser[(at + 1)..], logonUser[..at]);

            return new DomainId(null, logonUser);
        }

        public override string ToString() => this.Domain == null ? this.Id : this.Domain + "\\" + this.Id;
    }
}
