/*
 * Checks that starting the mod speaks its loaded line, logs the controller as acquired and logs no
 * failure.
 */
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests;

public class StartTests
{
    [Fact]
    public void StartExBuildsEveryComponentAndSaysTheModIsLoaded()
    {
        // Reading Loader brings the mod up before its speech and log are checked.
        _ = ModStart.Loader;

        Assert.Contains("[speech] Unseen Desire loaded", ModStart.SpokenAtStart);
        Assert.Contains(ModStart.Log, line => line.Contains("IP5RLib controller acquired"));
        Assert.DoesNotContain(ModStart.Log, line => line.Contains("FAILED"));
    }
}
