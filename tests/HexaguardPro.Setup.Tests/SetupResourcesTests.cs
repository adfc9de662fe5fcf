/*
 * Checks that the built setup carries the WPF resources that its start and its install read.
 */
using System.Collections;
using System.Resources;
using Xunit;

namespace HexaguardPro.Setup.Tests;

public class SetupResourcesTests
{
    [Fact]
    public void SetupCarriesWindowAndDesktopImage()
    {
        using var stream = typeof(InstallerService).Assembly.GetManifestResourceStream("HexaguardPro.Setup.g.resources");
        Assert.NotNull(stream);
        using var reader = new ResourceReader(stream);
        var names = reader.Cast<DictionaryEntry>().Select(static entry => (string)entry.Key).ToList();

        // App.xaml starts MainWindow.xaml, and install writes the desktop icon from the PNG.
        Assert.Contains("mainwindow.baml", names);
        Assert.Contains("assets/desktop.png", names);
    }
}
