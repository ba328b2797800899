namespace GalnoRel.Tests;
public class SmokeTests { [Fact] public void Runs() => Assert.True(true); }
