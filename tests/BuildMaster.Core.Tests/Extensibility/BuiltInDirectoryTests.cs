/*
 * Runs against a fresh database with every script applied. Users are created through
 * DB.Users_CreateOrUpdateUser, then passwords are set and checked through BuiltInDirectory.
 * GetUser with a name only finds the user, while the form with a password returns the user only
 * when the password matches exactly, case included. FindPrincipalsAsync matches both user names
 * and group names by a part of the name, regardless of case.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>Passwords of the built-in directory's users, as resetadminpassword and the password pages set and check them.</summary>
[Collection("Database")]
public sealed class BuiltInDirectoryTests : IAsyncLifetime
{
    /// <summary>
    /// Each instance gets its own TestDatabase, built in InitializeAsync and dropped in
    /// DisposeAsync. The Database collection stops xUnit from running these classes in parallel.
    /// </summary>
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void SetPasswordIsCheckedByGetUser()
    {
        // The fourth argument is the user's group list as XML, and here it puts Admin in
        // Administrators.
        DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group></groups>");
        Assert.NotNull(BuiltInDirectory.GetUser("Admin"));
        // No password set yet: no password matches.
        Assert.Null(BuiltInDirectory.GetUser("Admin", ""));

        BuiltInDirectory.SetPassword("Admin", "Admin");
        var admin = BuiltInDirectory.GetUser("Admin", "Admin");
        Assert.Equal("Admin", admin?.Name);
        // Group names are compared regardless of case: administrators finds Administrators.
        Assert.True(admin.IsMemberOfGroup("administrators"));
        Assert.False(admin.IsMemberOfGroup("Developers"));
        // Passwords are compared with case, so admin does not match Admin.
        Assert.Null(BuiltInDirectory.GetUser("Admin", "admin"));
        Assert.Null(BuiltInDirectory.GetUser("Nobody", "Admin"));

        // A new password replaces the old one; updating the user's names keeps it.
        BuiltInDirectory.SetPassword("Admin", "s3cret", null);
        DB.Users_CreateOrUpdateUser("Admin", "The Admin", "a@example.org", null);
        Assert.Null(BuiltInDirectory.GetUser("Admin", "Admin"));
        Assert.NotNull(BuiltInDirectory.GetUser("Admin", "s3cret"));

        // Setting a password for a name that has no user row throws ArgumentException.
        Assert.Throws<ArgumentException>(() => BuiltInDirectory.SetPassword("Nobody", "x"));
    }

    [Fact]
    public async Task FindPrincipalsMatchesUsersAndGroupsByPart()
    {
        DB.Users_CreateOrUpdateUser("Dev1", null, null, "<groups><group>Developers</group></groups>");
        DB.Users_CreateOrUpdateUser("Admin", null, null, null);

        var found = new List<string>();
        await foreach (var p in new BuiltInDirectory().FindPrincipalsAsync("DEV"))
            found.Add(p.Name);

        // DEV matches the user Dev1 and the group Developers regardless of case, but not Admin. In
        // this result the user is listed before the group.
        Assert.Equal(["Dev1", "Developers"], found);
    }
}
