using BradaRo.Services;

namespace BradaRo.Tests;

public class TweakServiceTests
{
    // The pages read every id's state in loops off the UI thread; a state that cannot be read (here:
    // no Windows registry at all) must count as off rather than throw.
    [Fact]
    public void IsEnabled_WhenStateCannotBeRead_ReturnsFalse()
    {
        Assert.False(new TweakService().IsEnabled("test-id-that-was-never-recorded"));
    }
}
