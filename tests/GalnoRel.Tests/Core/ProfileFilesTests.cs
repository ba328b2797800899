/*
 * Checks that a profile folder survives three paths: a plain save and load, a package that is
 * exported, peeked at and imported, and the create, duplicate, rename and delete operations of
 * ProfileStorage. Each test works inside a TempFolder that is removed when the test ends. Sample
 * supplies the profile every test starts from, and the assertions check that its screen order and
 * its one button step are still there after each trip.
 */
using System.IO.Compression;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public class ProfileFilesTests
{
    /// <summary>
    /// Two screens in the order start, end. Only the start screen has a button ("go"), and its
    /// single step goes to "end", so each round trip can be checked by finding one hotspot with one
    /// action.
    /// </summary>
    private static Profile Sample(string id, string name) => new()
    {
        Id = id,
        Name = name,
        StartScreenId = "start",
        Screens =
        [
            new Screen
            {
                Id = "start",
                Name = "Welcome",
                Hotspots = [new Hotspot { Id = "go", Label = "Start", Actions = [new BoothAction { Type = ActionType.GoToScreen, Target = "end" }] }],
            },
            new Screen { Id = "end", Name = "Thanks" },
        ],
    };

    [Fact]
    public void A_profile_saved_and_loaded_back_keeps_its_screens_buttons_and_steps()
    {
        using var temp = new TempFolder();
        string dir = temp.Combine("party");

        ProfileLoader.Save(Sample("party", "Party"), dir);
        Profile loaded = ProfileLoader.Load(dir);

        Assert.Equal("Party", loaded.Name);
        Assert.Equal(["start", "end"], loaded.Screens.Select(s => s.Id));
        BoothAction step = loaded.FindScreen("start")!.Hotspots.Single().Actions.Single();
        Assert.Equal(ActionType.GoToScreen, step.Type);
        Assert.Equal("end", step.Target);
    }

    [Fact]
    public void A_package_is_exported_peeked_and_imported_as_a_new_profile()
    {
        using var temp = new TempFolder();
        string source = temp.Combine("profiles", "party");
        ProfileLoader.Save(Sample("party", "Party"), source);
        // A loose file next to the profile lets the test check that assets travel inside the
        // package. Its content is only text, so the test checks that it was copied, not that it is
        // an image.
        File.WriteAllText(Path.Combine(source, "logo.png"), "not really a png");
        string package = temp.Combine("party.vbprofile");

        ProfilePackageInfo exported = ProfilePackage.Export(source, package);
        ProfilePackageInfo peeked = ProfilePackage.Peek(package);
        // The import goes into the same profiles folder that already holds "party", so the test
        // expects a different folder to come back.
        string imported = ProfilePackage.Import(package, temp.Combine("profiles"));

        Assert.Equal("Party", peeked.ProfileName);
        Assert.Equal(exported.FileCount, peeked.FileCount);
        Assert.Equal(2, peeked.ScreenCount);
        Assert.NotEqual(source, imported);
        Assert.True(File.Exists(Path.Combine(imported, "logo.png")));
        Assert.Equal(["start", "end"], ProfileLoader.Load(imported).Screens.Select(s => s.Id));
    }

    [Fact]
    public void A_package_entry_that_climbs_out_of_the_profile_is_never_unpacked_outside_it()
    {
        using var temp = new TempFolder();
        string source = temp.Combine("profiles", "party");
        ProfileLoader.Save(Sample("party", "Party"), source);
        string package = temp.Combine("party.vbprofile");
        ProfilePackage.Export(source, package);
        // Reopens the exported package in Update mode and adds an entry whose name climbs two
        // folders above wherever it is unpacked.
        using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            using var writer = new StreamWriter(zip.CreateEntry("../../escaped.txt").Open());
            writer.Write("out");
        }

        // The import may refuse the package with InvalidDataException or finish while skipping the
        // entry. The test accepts either and only checks that nothing landed in the temp folder or
        // its parent.
        try { ProfilePackage.Import(package, temp.Combine("profiles")); }
        catch (InvalidDataException) { }

        Assert.False(File.Exists(temp.Combine("escaped.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(temp.Path)!, "escaped.txt")));
    }

    [Fact]
    public void Profile_folders_are_created_duplicated_renamed_and_deleted()
    {
        using var temp = new TempFolder();
        string root = temp.Combine("profiles");

        // The name with spaces and punctuation becomes the folder name "summer-party-2", as the
        // assertion on the folder name further down expects.
        string first = ProfileStorage.CreateBlankProfile(root, "Summer Party! #2");
        // Duplicating under the same name must still give a new folder. Integration credentials
        // are left out of the copy.
        string copy = ProfileStorage.DuplicateProfile(first, "Summer Party! #2", copyIntegrationCredentials: false);
        ProfileStorage.RenameProfile(copy, "Winter");

        Assert.Equal("summer-party-2", Path.GetFileName(first));
        Assert.NotEqual(first, copy);
        Profile renamed = ProfileLoader.Load(copy);
        Assert.Equal("Winter", renamed.Name);
        // After the rename the profile's Id still equals the copy's folder name, while Name takes
        // the new value.
        Assert.Equal(Path.GetFileName(copy), renamed.Id);
        Assert.Equal(2, ProfileStorage.ListProfileDirectories(root).Count);

        ProfileStorage.DeleteProfile(copy);
        Assert.False(Directory.Exists(copy));
        // The last profile stays: a booth needs one to run.
        Assert.Throws<InvalidOperationException>(() => ProfileStorage.DeleteProfile(first));
        // A name made only of spaces is refused with ArgumentException, so no folder is created.
        Assert.Throws<ArgumentException>(() => ProfileStorage.CreateBlankProfile(root, "   "));
    }
}
