using GalnoRel.App;

namespace GalnoRel.Tests.App;

/// <summary>Start with Windows: which Run entry the launcher's switch shows as this copy's.</summary>
public class StartupRegistrationTests
{
    [Fact]
    public void The_start_with_Windows_entry_counts_only_when_it_runs_this_copy()
    {
        Assert.True(StartupRegistration.PointsHere(StartupRegistration.Command));
        Assert.True(StartupRegistration.PointsHere(" " + Environment.ProcessPath!.ToUpperInvariant() + " "));
        Assert.False(StartupRegistration.PointsHere("\"C:\\Old install\\GalnoRel.exe\""));
    }
}
