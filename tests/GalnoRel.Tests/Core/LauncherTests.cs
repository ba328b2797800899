/*
 * Checks what the launcher decides before a booth runs. That covers which profile to start, how a
 * profile switch is settled from its journal file, how new, duplicated and iOS-copied profiles
 * take settings from a source, and the launcher password lock. Each test works in its own temp
 * folder. The lock test also points the static LauncherLock.FilePath there and restores it in
 * finally, because that path is shared by the whole process.
 */
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Ios;
using GalnoRel.Core.Models;
using GalnoRel.Core.Security;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

/// <summary>What the launcher does with the booth's profiles and its lock, and the start it hands over.</summary>
public class LauncherTests
{
    [Fact]
    public void The_booth_starts_on_the_remembered_profile_while_it_is_still_there_else_on_the_first()
    {
        using var temp = new TempFolder();
        string root = temp.Combine("profiles");
        string alpha = ProfileStorage.CreateBlankProfile(root, "Alpha");
        string beta = ProfileStorage.CreateBlankProfile(root, "Beta");
        var profiles = ProfileStorage.ListProfileDirectories(root);

        // A remembered folder that is in the list is used.
        Assert.Equal(beta, new LauncherSettings { LastProfileDirectory = beta }.ResolveStartupProfile(profiles));
        // A remembered folder that is not among the profiles falls back to the first one listed.
        Assert.Equal(alpha, new LauncherSettings { LastProfileDirectory = temp.Combine("elsewhere") }.ResolveStartupProfile(profiles));
        Directory.Delete(beta, recursive: true);
        // The list still names beta, yet the deleted folder falls back to alpha, so the resolver
        // checks that the folder exists on disk and not only that it is listed.
        Assert.Equal(alpha, new LauncherSettings { LastProfileDirectory = beta }.ResolveStartupProfile(profiles));
        // With no profiles at all there is nothing to start.
        Assert.Null(new LauncherSettings { LastProfileDirectory = beta }.ResolveStartupProfile([]));
    }

    [Fact]
    public void A_profile_switch_is_settled_from_its_journal_and_goes_back_once_when_the_new_profile_will_not_open()
    {
        using var temp = new TempFolder();
        string path = temp.Combine("profile-switch.json");
        string from = Directory.CreateDirectory(temp.Combine("profiles", "bar")).FullName;
        string to = temp.Combine("profiles", "foo");
        // The journal records the folder switched from and the folder switched to; the outcome
        // checks below depend on those two.
        new ProfileSwitchJournal(from, to, "c1", "switch-profile", DateTime.UtcNow).Save(path);

        ProfileSwitchJournal saved = ProfileSwitchJournal.Load(path)!;
        // The outcome is judged by the folder running now: being on the target means success,
        // reported with the display name passed in.
        Assert.Equal((true, "Now running Foo."), saved.Outcome(to, "Foo"));
        // Still being on the old folder means failure; the message names the target by its folder
        // name and the current profile by the name passed in.
        Assert.Equal((false, "Did not switch to foo. Still on Bar."), saved.Outcome(from, "Bar"));

        // The new process could not open foo: it goes back to bar, and only once.
        Assert.Equal(from, ProfileSwitchJournal.RollBack(path, to, "It is an iOS profile."));
        // RollBack returns the old folder only once; a second failure returns null, so the
        // launcher cannot bounce between profiles.
        Assert.Null(ProfileSwitchJournal.RollBack(path, to, "Still broken."));
        // After a rollback, the outcome carries the reason that was given to RollBack.
        Assert.Equal((false, "Could not open foo: It is an iOS profile. Back on Bar."),
            ProfileSwitchJournal.Load(path)!.Outcome(from, "Bar"));

        ProfileSwitchJournal.Clear(path);
        Assert.Null(ProfileSwitchJournal.Load(path));
        File.WriteAllText(path, "{ not a journal");
        // A file that is not valid JSON reads as no journal instead of throwing.
        Assert.Null(ProfileSwitchJournal.Load(path));
    }

    [Fact]
    public void A_new_profile_takes_only_the_services_ticked_and_a_duplicate_leaves_the_keys_behind()
    {
        using var temp = new TempFolder();
        string root = temp.Combine("profiles");
        string source = ProfileStorage.CreateBlankProfile(root, "Wedding");
        Profile wedding = ProfileLoader.Load(source);
        wedding.Cloud.Bucket = "photos";
        wedding.Cloud.SecretAccessKey = "s3cret";
        wedding.Monitoring.AlertTopic = "wedding-alerts";
        ProfileLoader.Save(wedding, source);

        // What the new-profile window offers to tick, and New with only the cloud ticked.
        Assert.Equal([ProfileIntegrations.CloudStorage, ProfileIntegrations.Alerts],
            ProfileIntegrations.ConfiguredIn(wedding).Select(i => i.Key));
        // Only integrations the source actually configures are offered, cloud storage and then
        // alerts. Ticking cloud storage copies its secret too, but the new profile starts with
        // cloud disabled. Alerts were not ticked, so the topic stays empty.
        Profile fresh = ProfileLoader.Load(ProfileStorage.CreateBlankProfile(root, "Party", source, [ProfileIntegrations.CloudStorage]));
        Assert.Equal("Party", fresh.Name);
        Assert.Equal(("photos", "s3cret", false), (fresh.Cloud.Bucket, fresh.Cloud.SecretAccessKey, fresh.Cloud.Enabled));
        Assert.True(string.IsNullOrEmpty(fresh.Monitoring.AlertTopic));

        // Duplicate with its box left off: the account comes, its key does not.
        Profile copy = ProfileLoader.Load(ProfileStorage.DuplicateProfile(source, "Wedding copy", copyIntegrationCredentials: false));
        // With copyIntegrationCredentials false, the bucket comes across but the secret access key
        // does not, and the source keeps its own.
        Assert.Equal("photos", copy.Cloud.Bucket);
        Assert.True(string.IsNullOrEmpty(copy.Cloud.SecretAccessKey));
        Assert.Equal("s3cret", ProfileLoader.Load(source).Cloud.SecretAccessKey);
    }

    [Fact]
    public void Copy_to_iOS_makes_an_iOS_booth_of_the_chosen_areas_and_leaves_the_Windows_one_as_it_was()
    {
        using var temp = new TempFolder();
        string root = temp.Combine("profiles");
        string source = ProfileStorage.CreateBlankProfile(root, "Wedding");
        Profile wedding = ProfileLoader.Load(source);
        wedding.Screens[0].Name = "Welcome";
        wedding.Cloud.Bucket = "photos";
        ProfileLoader.Save(wedding, source);
        string iosRoot = ProfileStorage.IosProfilesRoot(root);

        // Only the Screens area is chosen, so cloud settings stay behind; the copy goes under the
        // separate iOS profiles root.
        string made = IosCopy.Copy(source, iosRoot, "Wedding (iOS)", new HashSet<IosCopyArea> { IosCopyArea.Screens },
            IosDevices.Default, portrait: true);

        Profile ios = ProfileLoader.Load(made);
        Assert.True(ios.IsIos);
        Assert.Equal("Wedding (iOS)", ios.Name);
        Assert.Equal("Welcome", ios.Screens[0].Name);
        Assert.True(string.IsNullOrEmpty(ios.Cloud.Bucket));
        // The iOS root holds nothing but the new profile folder.
        Assert.Equal([made], ProfileStorage.ListProfileDirectories(iosRoot));
        Profile after = ProfileLoader.Load(source);
        // The Windows profile is left as it was, still not iOS and still with its bucket.
        Assert.False(after.IsIos);
        Assert.Equal("photos", after.Cloud.Bucket);
    }

    [Fact]
    public void The_launcher_lock_asks_only_once_a_password_is_set_and_changes_only_with_the_current_one()
    {
        using var temp = new TempFolder();
        string kept = LauncherLock.FilePath;
        LauncherLock.FilePath = temp.Combine("launcher-lock.json");
        try
        {
            LauncherLock first = LauncherLock.Load();
            // With no password set, nothing is protected.
            Assert.False(first.Protects(LauncherAction.OpenStudio));
            // An empty password is refused as the first one.
            Assert.False(first.TrySetFirst(""));
            Assert.True(first.TrySetFirst("2468"));
            // Save writes to the redirected path, so the Load below sees the password.
            first.Save();

            LauncherLock locked = LauncherLock.Load();
            // A set password guards opening the studio but not running the booth.
            Assert.True(locked.Protects(LauncherAction.OpenStudio));
            Assert.False(locked.Protects(LauncherAction.RunBooth));
            // A change needs the current password; a wrong one leaves the lock as it was.
            Assert.False(locked.TryChange("1357", "9999"));
            Assert.True(locked.Verify("2468"));
            Assert.False(locked.TryRemove("9999"));
            // Removing it with the right password leaves the lock protecting nothing.
            Assert.True(locked.TryRemove("2468"));
            Assert.False(locked.ProtectsAnything);
        }
        finally
        {
            LauncherLock.FilePath = kept;
        }
    }
}
