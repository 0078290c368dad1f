/*
 * Sends reports through BugReport.SendAsync to a Site on a free loopback port, then checks what
 * Site kept in Reports or what SendAsync returned: null means the report was accepted, and a
 * French sentence means it was refused. BugReport finds the address through WELTERO_BUGREPORT_URL,
 * a process-wide variable that is set here and cleared on disposal.
 */
using Weltero.Services;
using Weltero.Stubs;
using Xunit;

namespace Weltero.UnitTests;

/// <summary>Reports sent to the publisher's site stand-in on 127.0.0.1.</summary>
public sealed class BugReportTests : DataFolder
{
    /// <summary>
    /// The folder only feeds Site's /updates/ route, which these reports never request.
    /// </summary>
    private readonly Site site = new(Path.GetTempPath());

    public BugReportTests() => Environment.SetEnvironmentVariable("WELTERO_BUGREPORT_URL", site.Url + "api/bug");

    public override void Dispose()
    {
        // The variable is cleared before the listener closes, so later code in this process does
        // not find an address with nothing behind it.
        Environment.SetEnvironmentVariable("WELTERO_BUGREPORT_URL", null);
        site.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task ReportWithTheLogArrivesWithTheUserNameMasked()
    {
        Paths.Log($"essai : {Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}{Path.DirectorySeparatorChar}Vidéos");
        Paths.Log($"essai : C:\\Users\\{Environment.UserName}\\Videos\\Weltero");

        Assert.Null(await BugReport.SendAsync("  La capture s'arrête après une minute.  ", "joueur@example.org", BugReport.ReadLog()));

        var report = Assert.Single(site.Reports);
        Assert.Equal("bug", report.GetProperty("type").GetString());
        Assert.Equal("La capture s'arrête après une minute.", report.GetProperty("message").GetString());
        Assert.Equal("joueur@example.org", report.GetProperty("contact").GetString());
        var log = report.GetProperty("log").GetString()!;
        Assert.Contains("essai", log);
        // Both logged lines held the user name, one of them through the profile folder, and the
        // check ignores case.
        Assert.DoesNotContain(Environment.UserName, log, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task IdeasInvalidAddressesShortMessagesAndFloodsAreAnswered()
    {
        Assert.Null(await BugReport.SendAsync("Un montage vertical pour les Shorts", null, null, idea: true));
        var idea = Assert.Single(site.Reports);
        Assert.Equal(("idea", "[Idée] Un montage vertical pour les Shorts"),
            (idea.GetProperty("type").GetString(), idea.GetProperty("message").GetString()));

        Assert.Equal("Cette adresse e-mail n'est pas valide.",
            await BugReport.SendAsync("Le son du micro grésille.", "pas-une-adresse"));

        // Refused before anything is sent: the site sees one request less.
        Assert.NotNull(await BugReport.SendAsync("court"));
        // With the idea and the bad address as requests one and two, these three sends make five;
        // Site records every request before checking it, so the next send is the sixth within the
        // hour and gets 429.
        for (int i = 2; i < Site.ReportsPerHour; i++) Assert.Null(await BugReport.SendAsync($"Signalement numéro {i}"));
        Assert.Equal("Trop de signalements envoyés depuis ce PC : réessayez dans une heure.",
            await BugReport.SendAsync("Encore un signalement"));
    }
}
