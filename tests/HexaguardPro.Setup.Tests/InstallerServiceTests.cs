/*
 * Tests of the install and uninstall paths that run without Windows: the checks that stop a run
 * before it changes anything, and the default folder of each scope.
 */
using System.IO;
using Xunit;

namespace HexaguardPro.Setup.Tests;

public class InstallerServiceTests
{
    [Fact]
    public async Task InstallWithBlankFolderIsRefusedBeforeAnythingIsWritten()
    {
        var reported = new List<InstallerProgress>();
        // Three spaces rather than an empty string, so the test fails if the check only looks for
        // empty text.
        var options = new InstallOptions("   ", InstallationScope.CurrentUser, true, true);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new InstallerService().InstallAsync(options, reported.Add));

        Assert.Equal("Bitte einen Installationsordner angeben.", error.Message);
        // No progress was reported at all, which shows the refusal came before the first step.
        Assert.Empty(reported);
    }

    [Fact]
    public async Task UninstallWithoutInstallationFails()
    {
        var reported = new List<InstallerProgress>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new InstallerService().UninstallAsync(reported.Add));

        Assert.Equal("Es wurde keine Hexaguard Pro Installation gefunden.", error.Message);
        // There is exactly one report, at 10 percent: uninstall announces its first step and only
        // then finds nothing installed, so this passes only on a machine without the application.
        Assert.Equal([10], reported.Select(static step => step.Percent));
    }

    [Fact]
    public void DefaultFolderFollowsScope()
    {
        // Built with Path.Combine so the expected paths carry the platform's own separator before
        // they are compared with what the service returns.
        var appFolder = Path.Combine("ZalbeDex IT", "Hexaguard Pro");

        Assert.Equal(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", appFolder),
            InstallerService.GetDefaultInstallDirectory(InstallationScope.CurrentUser));
        Assert.Equal(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), appFolder),
            InstallerService.GetDefaultInstallDirectory(InstallationScope.AllUsers));
    }
}
