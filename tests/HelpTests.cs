using Xunit;

namespace GpsMerger.Tests;

public sealed class HelpTests
{
    /// <summary>
    /// Help and F1 open this resource; without it they show only an error
    /// </summary>
    [Fact]
    public void TheProgramHoldsTheManualAsAnHtmlPage()
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("GpsMerger.Help.html");
        Assert.NotNull(stream);
        var page = new StreamReader(stream).ReadToEnd();
        Assert.StartsWith("<!DOCTYPE html>", page);
        Assert.Contains("Sort by time", page);
    }
}
