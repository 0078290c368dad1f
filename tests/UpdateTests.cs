/*
 * Serves a feed and an installer from a Site folder through WELTERO_UPDATE_URL, then checks that
 * SelfUpdate offers nothing for the installed version or a wrong SHA-256, and readies the
 * installer only for a newer version with a matching hash. SelfUpdate.Ready is static, and Start
 * works in the background, so readiness is polled.
 */
using System.Security.Cryptography;
using Weltero.Services;
using Weltero.Stubs;
using Xunit;

namespace Weltero.UnitTests;

/// <summary>Self-update against a feed served by the publisher's site stand-in.</summary>
public sealed class UpdateTests : DataFolder
{
    private readonly Site site;
    private readonly string updates;

    public UpdateTests()
    {
        updates = Directory.CreateDirectory(Path.Combine(Data, "site")).FullName;
        site = new Site(updates);
        Environment.SetEnvironmentVariable("WELTERO_UPDATE_URL", site.Url + "updates/latest.json");
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("WELTERO_UPDATE_URL", null);
        site.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// The feed names the installer by a relative url, which Site serves from the same /updates/
    /// folder.
    /// </summary>
    private void Feed(string version, string sha256) =>
        File.WriteAllText(Path.Combine(updates, "latest.json"),
            $"{{ \"version\": \"{version}\", \"url\": \"Weltero-setup.exe\", \"sha256\": \"{sha256}\" }}");

    private static async Task<string?> ReadyWithin(int seconds)
    {
        // The check runs every 100 ms, seconds × 10 times, and stops early once Ready is set; 3 s
        // gives 30 tries.
        for (int i = 0; i < seconds * 10 && SelfUpdate.Ready is null; i++) await Task.Delay(100);
        return SelfUpdate.Ready;
    }

    [Fact]
    public async Task OnlyANewerCheckedInstallerBecomesReady()
    {
        var installer = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(updates, "Weltero-setup.exe"), installer);
        string sha = Convert.ToHexString(SHA256.HashData(installer));
        var current = Version.Parse(BugReport.Version);
        // The build number is raised by one, so the feed reads as newer than BugReport.Version.
        string newer = new Version(current.Major, current.Minor, current.Build + 1).ToString();

        // The version already installed: nothing to do.
        Feed(BugReport.Version, sha);
        var reports = new List<string>();
        Assert.False(await SelfUpdate.UpdateAtStartupAsync((text, _) => reports.Add(text), discreet: true));
        // With the same version, the startup check reports only the search step and returns false.
        Assert.Equal(["Recherche d'une mise à jour…"], reports);
        Assert.Null(SelfUpdate.Ready);

        // A newer version whose file does not match its SHA-256 is never offered.
        Feed(newer, new string('0', 64));
        SelfUpdate.Start();
        Assert.Null(await ReadyWithin(3));

        // ToHexString gives uppercase, so a lowercase hash being accepted shows that the
        // comparison ignores case.
        Feed(newer, sha.ToLowerInvariant());
        SelfUpdate.Start();
        var ready = await ReadyWithin(10);
        Assert.NotNull(ready);
        // The readied file has the same bytes as the served installer.
        Assert.Equal(installer, File.ReadAllBytes(ready));
    }
}
