using System.Text;
using Microsoft.Extensions.Options;
using Weltetor.Wildcat.Authentication.Services;
using Xunit;

namespace Weltetor.Wildcat.Authentication.Tests;

public class BasicAuthTests
{
    public static readonly BasicAuthUser DefaultUser = new(Guid.NewGuid(), "DefaultUser", "default", "default-password");
    public static readonly BasicAuthUser OtherUser = new(Guid.NewGuid(), "Reporting", "reporting", "reporting-password");

    public static string Encode(string userAndPassword) => Convert.ToBase64String(Encoding.UTF8.GetBytes(userAndPassword));

    public static AppSettingsBasicAuthenticationService CreateService(params BasicAuthUser[] users) =>
        new(Serilog.Core.Logger.None, Options.Create(new AuthenticationOptions
        {
            BasicCredentials = new AuthenticationOptions.BasicAuthenticationOptions { Users = users.ToList() }
        }));

    [Fact]
    public void GetUsernameAndPasswordSplitsAtTheFirstColon()
    {
        Assert.Equal(new KeyValuePair<string, string>("alice", "pa:ss"), BasicAuthUser.GetUsernameAndPassword(Encode("alice:pa:ss")));
        Assert.Null(BasicAuthUser.GetUsernameAndPassword(Encode("alice")));
        Assert.Null(BasicAuthUser.GetUsernameAndPassword(null));
    }

    [Fact]
    public void IsValidUserRejectsMissingFieldsAndTheNoneName()
    {
        Assert.True(BasicAuthUser.IsValidUser(DefaultUser));
        Assert.False(BasicAuthUser.IsValidUser(null));
        Assert.False(BasicAuthUser.IsValidUser(new BasicAuthUser(Guid.Empty, "n", "u", "p")));
        Assert.False(BasicAuthUser.IsValidUser(new BasicAuthUser(Guid.NewGuid(), "n", "u", "")));
        Assert.False(BasicAuthUser.IsValidUser(new BasicAuthUser(Guid.NewGuid(), BasicAuthUser.None, "u", "p")));
    }

    [Fact]
    public async Task AppSettingsServiceKeepsValidUsersAndFindsThem()
    {
        var invalid = new BasicAuthUser(Guid.NewGuid(), "Invalid", "invalid", "");
        var service = CreateService(DefaultUser, OtherUser, invalid);

        Assert.Same(OtherUser, await service.GetUserAsync("reporting", "reporting-password", default));
        Assert.Null(await service.GetUserAsync("reporting", "wrong-password", default));
        Assert.Null(await service.GetUserAsync("invalid", "", default));
        Assert.Same(OtherUser, await service.GetUserByNameAsync("Reporting", default));
        Assert.Null(await service.GetUserByNameAsync("Invalid", default));
        Assert.Same(DefaultUser, await service.GetDefaultUserAsync(default));
    }

    [Fact]
    public async Task BasicAuthenticationServiceFindsUsersOfItsCollection()
    {
        var service = new BasicAuthenticationService(new[] { OtherUser, DefaultUser });

        Assert.Same(OtherUser, await service.GetUserAsync("reporting", "reporting-password", default));
        Assert.Null(await service.GetUserAsync("reporting", "default-password", default));
        Assert.Same(DefaultUser, await service.GetDefaultUserAsync(default));
    }

    [Fact]
    public void AppSettingsServiceNeedsBasicCredentials()
    {
        Assert.Throws<ArgumentNullException>(() => new AppSettingsBasicAuthenticationService(Serilog.Core.Logger.None, Options.Create(new AuthenticationOptions())));
    }
}
