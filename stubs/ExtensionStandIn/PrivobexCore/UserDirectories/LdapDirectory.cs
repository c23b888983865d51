// Stands in for the extension's LDAP / Active Directory user directory: users and groups of an LDAP server (such as OpenLDAP's
// slapd), read with System.DirectoryServices.Protocols. A user signs in with the password of its entry (a simple bind as that
// entry); its groups are the groupOfNames entries that name it as a member, and they get the privileges granted to their names.
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;
using Privobex;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace ExtensionStandIn.PrivobexCore.UserDirectories;

[DisplayName("LDAP")]
[Description("Users and groups of an LDAP directory (OpenLDAP, Active Directory); users sign in with their directory password.")]
public sealed class LdapDirectory : UserDirectory
{
    [Persistent]
    [Required]
    [DisplayName("Server")]
    [Description("The host name or address of the LDAP server.")]
    public string Host { get; set; }

    [Persistent]
    public int Port { get; set; } = 389;

    [Persistent]
    [Required]
    [DisplayName("Search base")]
    [Description("The entry under which users and groups are searched, such as dc=example,dc=org.")]
    public string SearchBase { get; set; }

    [Persistent]
    [DisplayName("Bind DN")]
    [Description("The entry that searches the directory; anonymous when empty.")]
    public string BindDN { get; set; }

    [Persistent(Encrypted = true)]
    [DisplayName("Bind password")]
    public string BindPassword { get; set; }

    [Persistent]
    [DisplayName("User name attribute")]
    [Description("The attribute that holds a user's name, such as uid or sAMAccountName.")]
    public string UserNameAttribute { get; set; } = "uid";

    public override RichDescription GetDescription() => new("LDAP directory at ", new Hilite(this.Host + ":" + this.Port), " under ", new Hilite(this.SearchBase));

    public override async IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm)
    {
        var term = "*" + Escape(searchTerm ?? string.Empty) + "*";
        using var connection = this.Connect(this.BindDN, this.BindPassword);
        foreach (SearchResultEntry entry in this.Search(connection, $"(&(objectClass=inetOrgPerson)(|({this.UserNameAttribute}={term})(cn={term})))").Entries)
            yield return this.ReadUser(connection, entry);
        foreach (SearchResultEntry entry in this.Search(connection, $"(&(objectClass=groupOfNames)(cn={term}))").Entries)
            yield return new LdapGroup(Attribute(entry, "cn"));
        await Task.CompletedTask;
    }

    public override ValueTask<IUserDirectoryUser> TryGetUserAsync(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            return ValueTask.FromResult<IUserDirectoryUser>(null);

        using var connection = this.Connect(this.BindDN, this.BindPassword);
        var entry = this.FindUserEntry(connection, userName);
        return ValueTask.FromResult<IUserDirectoryUser>(entry == null ? null : this.ReadUser(connection, entry));
    }

    /// <summary>The user when a bind as its entry with the password succeeds; an empty password is refused (it would bind anonymously).</summary>
    public override ValueTask<IUserDirectoryUser> TryGetAndValidateUserAsync(string userName, string password)
    {
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            return ValueTask.FromResult<IUserDirectoryUser>(null);

        using var connection = this.Connect(this.BindDN, this.BindPassword);
        var entry = this.FindUserEntry(connection, userName);
        if (entry == null)
            return ValueTask.FromResult<IUserDirectoryUser>(null);

        try
        {
            using var userConnection = this.Connect(entry.DistinguishedName, password);
        }
        catch (LdapException ex) when (ex.ErrorCode == 49)
        {
            this.Log(Privobex.Diagnostics.MessageLevel.Debug, $"Invalid credentials for {entry.DistinguishedName}.");
            return ValueTask.FromResult<IUserDirectoryUser>(null);
        }

        return ValueTask.FromResult<IUserDirectoryUser>(this.ReadUser(connection, entry));
    }

    private LdapConnection Connect(string bindDN, string password)
    {
        var connection = new LdapConnection(new LdapDirectoryIdentifier(this.Host, this.Port))
        {
            AuthType = string.IsNullOrEmpty(bindDN) ? AuthType.Anonymous : AuthType.Basic,
            Timeout = TimeSpan.FromSeconds(30)
        };
        connection.SessionOptions.ProtocolVersion = 3;
        try
        {
            if (string.IsNullOrEmpty(bindDN))
                connection.Bind();
            else
                connection.Bind(new NetworkCredential(bindDN, password));
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private SearchResponse Search(LdapConnection connection, string filter, params string[] attributes)
    {
        this.Log(Privobex.Diagnostics.MessageLevel.Debug, $"Searching {this.SearchBase} for {filter}");
        return (SearchResponse)connection.SendRequest(new SearchRequest(this.SearchBase, filter, SearchScope.Subtree, attributes.Length == 0 ? null : attributes));
    }

    private SearchResultEntry FindUserEntry(LdapConnection connection, string userName)
    {
        var entries = this.Search(connection, $"(&(objectClass=inetOrgPerson)({this.UserNameAttribute}={Escape(userName)}))").Entries;
        return entries.Count == 1 ? entries[0] : null;
    }

    private LdapUser ReadUser(LdapConnection connection, SearchResultEntry entry)
    {
        var groups = this.Search(connection, $"(&(objectClass=groupOfNames)(member={Escape(entry.DistinguishedName)}))", "cn").Entries
            .Cast<SearchResultEntry>()
            .Select(g => Attribute(g, "cn"))
            .ToArray();
        return new LdapUser(Attribute(entry, this.UserNameAttribute), AH.CoalesceString(Attribute(entry, "displayName"), Attribute(entry, "cn")), Attribute(entry, "mail"), groups);
    }

    private static string Attribute(SearchResultEntry entry, string name) => entry.Attributes.Contains(name) && entry.Attributes[name].Count > 0 ? entry.Attributes[name][0]?.ToString() : null;

    /// <summary>A value as a search filter takes it (RFC 4515).</summary>
    private static string Escape(string value)
    {
        var escaped = new StringBuilder();
        foreach (var c in value)
            escaped.Append(c is '*' or '(' or ')' or '\\' or '\0' ? "\\" + ((int)c).ToString("x2") : c.ToString());
        return escaped.ToString();
    }

    /// <summary>A user of the directory; besides its groups it belongs to Everyone and Authenticated.</summary>
    private sealed class LdapUser(string name, string displayName, string emailAddress, string[] groups) : IUserDirectoryUser
    {
        public string Name => name;
        public string DisplayName => displayName ?? name;
        public string EmailAddress => emailAddress;

        public bool IsMemberOfGroup(string groupName)
            => groups.Contains(groupName, StringComparer.OrdinalIgnoreCase)
            || string.Equals(groupName, EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(groupName, AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase);

        public bool Equals(IUserDirectoryUser other) => other is LdapUser && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as IUserDirectoryUser);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
        public override string ToString() => this.Name;
    }

    private sealed class LdapGroup(string name) : IUserDirectoryGroup
    {
        public string Name => name;
        public string DisplayName => name;

        public bool Equals(IUserDirectoryGroup other) => other is LdapGroup && string.Equals(name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as IUserDirectoryGroup);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(name);
        public override string ToString() => name;
    }
}
