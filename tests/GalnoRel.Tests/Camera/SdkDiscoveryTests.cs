/*
 * Checks that each camera maker's SDK is found only in the folder the SdkPath setting points to,
 * using a fresh temporary folder per test that Lay fills with small placeholder files. Each test
 * first asserts what is seen with the folder empty or incomplete, then lays the files one by one
 * and asserts again, so the order of Lay calls is part of what is tested. Providers are built from
 * the same settings to show that connecting fails, or reports not ready, when their SDK is absent
 * or cannot load.
 */
using GalnoRel.Camera;
using GalnoRel.Camera.Nikon;
using GalnoRel.Camera.Sony;

namespace GalnoRel.Tests.Camera;

/// <summary>
/// Finding each maker's SDK in a folder the test lays out. The test's own bin folder, searched
/// first, holds none of them.
/// </summary>
public sealed class SdkDiscoveryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own empty folder and Lay calls
    /// never leak between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("galnorel-sdk-").FullName;

    /// <summary>
    /// Deletes recursively, so nested folders such as Z5 go with their files.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Returns a new dictionary on each call, so adding ModuleKey to one copy leaves the others
    /// untouched.
    /// </summary>
    private Dictionary<string, string> PointedHere() => new() { ["SdkPath"] = _folder };

    /// <summary>
    /// The folder of a nested path must already exist; the Nikon test creates Z5 before laying
    /// files in it.
    /// </summary>
    private void Lay(string relativePath) =>
        File.WriteAllBytes(Path.Combine(_folder, relativePath), [0x4D, 0x5A]);

    [Fact]
    public async Task Canon_is_found_where_SdkPath_points_and_its_absence_is_explained()
    {
        Assert.Null(CanonSdk.InstalledIn(PointedHere()));
        using (var camera = new CanonEdsdkProvider(PointedHere(), 15))
        {
            // With no EDSDK.dll laid, connecting throws, and the message must name the folder that
            // was searched.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => camera.ConnectAsync());
            Assert.Contains(_folder, error.Message);
        }

        Lay("EDSDK.dll");
        Assert.Equal(_folder, CanonSdk.InstalledIn(PointedHere()));
        Assert.True(CanonSdk.IsInstalled(PointedHere()));
    }

    [Fact]
    public async Task Nikon_modules_count_only_beside_NkdPTP_one_folder_deep()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "Z5"));
        // Neither file counts yet: the .md3 has no NkdPTP.dll beside it in the top folder, and the
        // Z5 dll has none in Z5.
        Lay("Type0024.md3");
        Lay(Path.Combine("Z5", "ControlServiceLayer.dll"));
        Assert.Empty(NikonSdk.Modules(PointedHere()));
        using (var camera = new NikonCameraProvider(PointedHere(), 15))
            await Assert.ThrowsAsync<InvalidOperationException>(() => camera.ConnectAsync());

        // NkdPTP.dll in Z5 makes only the module beside it count; the top-level .md3 still lacks a
        // partner.
        Lay(Path.Combine("Z5", "NkdPTP.dll"));
        Assert.Equal([Path.Combine(_folder, "Z5", "ControlServiceLayer.dll")], NikonSdk.Modules(PointedHere()));
        Lay("NkdPTP.dll");
        // With NkdPTP.dll in both folders, the two modules found are the .md3 and the Z5 dll.
        Assert.Equal(2, NikonSdk.Modules(PointedHere()).Count);
        var chosen = PointedHere();
        // The setting is written in lower case, yet the module comes back with its on-disk name,
        // so names are matched without regard to case.
        chosen[NikonSdk.ModuleKey] = "type0024.md3";
        Assert.Equal([Path.Combine(_folder, "Type0024.md3")], NikonSdk.Modules(chosen));
        Assert.True(NikonSdk.IsInstalled(chosen));
    }

    [Fact]
    public async Task Sony_is_found_where_SdkPath_points_and_a_shim_that_will_not_load_sees_no_body()
    {
        Assert.False(SonySdk.IsInstalled(PointedHere()));
        Assert.False(SonySdk.BodyAttached(PointedHere()));

        Lay("vbsony.dll");
        Assert.Equal(_folder, SonySdk.InstalledIn(PointedHere()));
        // A vbsony.dll that cannot load still makes the SDK count as installed, but no body is
        // ever reported as attached.
        Assert.False(SonySdk.BodyAttached(PointedHere()));
        using var camera = new SonyCameraProvider(PointedHere(), 15);
        // ThrowsAnyAsync accepts any exception type, since the failure comes from loading the laid
        // file.
        await Assert.ThrowsAnyAsync<Exception>(() => camera.ConnectAsync());
        Assert.False((await camera.CheckReadinessAsync()).IsReady);
    }
}
