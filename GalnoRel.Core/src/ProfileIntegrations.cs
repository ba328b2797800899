using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>One kind of setting, as it is named when a person is choosing to take it.</summary>
public sealed record ProfileIntegration(string Key, string Name, string Detail, bool HasCredential);

/// <summary>
/// The settings that belong to other places rather than to this booth.
///
/// A booth is set up once and its settings are copied to the booths that come later.
/// A different studio wants most of those settings, and none of the accounts, passwords
/// or keys behind the first one - so this knows each kind of setting, whether a profile
/// has it, and how to move just the ones that were asked for, which likewise brings the
/// secrets that match them and leaves every other setting on the machine alone.
/// </summary>
public static class ProfileIntegrations
{
    /// <summary>
    /// CopyInto is given these keys and matches them ignoring case.
    /// </summary>
    public const string Sms = "sms";
    public const string Email = "email";
    public const string Qr = "qr";
    public const string CloudStorage = "cloud";
    public const string Ai = "ai";
    public const string Alerts = "alerts";

    /// <summary>The settings within Payment that hold the Stripe secret key.</summary>
    public const string StripeSecretKeyKey = "SecretKey";

    /// <summary>The kinds of setting the profile has, in the order they are listed to a person.</summary>
    public static IReadOnlyList<ProfileIntegration> ConfiguredIn(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var integrations = new List<ProfileIntegration>();
        // The second value is the provider name the channel carries in DeliveryChannels. The order
        // matches AllKeys.
        foreach (var (key, channel) in new[] { (Sms, "Sms"), (Email, "Email"), (Qr, "Qr") })
        {
            var config = ChannelOf(profile, channel);
            if (config is not null)
            {
                var service = DeliveryServices.Resolve(config);
                integrations.Add(new ProfileIntegration(
                    key,
                    key switch { Sms => "Text messages", Email => "Email", _ => "QR code" },
                    service.Name,
                    DeliveryServices.HasSecret(config)));
            }
        }

        if (HasCloud(profile))
        {
            var bucket = profile.Cloud.Bucket;
            // The detail is the provider alone, or the provider followed by ", bucket " and the
            // bucket name when one is set.
            integrations.Add(new ProfileIntegration(
                CloudStorage,
                "Cloud storage",
                string.IsNullOrWhiteSpace(bucket) ? profile.Cloud.Provider : profile.Cloud.Provider + ", bucket " + bucket,
                !string.IsNullOrEmpty(profile.Cloud.SecretAccessKey)));
        }

        if (HasAi(profile))
        {
            integrations.Add(new ProfileIntegration(Ai, "AI image service", AiServices.Resolve(profile.Ai).Name, profile.Ai.HasSecret));
        }

        if (!string.IsNullOrWhiteSpace(profile.Monitoring.AlertTopic))
        {
            // Always marked as having a credential, because CredentialsIn lists the topic itself
            // as one.
            integrations.Add(new ProfileIntegration(Alerts, "Fault alerts", "ntfy.sh topic", true));
        }

        return integrations;
    }

    /// <summary>Whether there is anything here to move at all.</summary>
    public static bool AnyConfiguredIn(Profile profile) => ConfiguredIn(profile).Count > 0;

    /// <summary>
    /// Copy the chosen kinds from one profile into another, leaving every other setting
    /// and every other kind as it is.
    /// </summary>
    public static void CopyInto(Profile source, Profile target, IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Null or empty keys copy nothing.
        var wanted = new HashSet<string>(keys ?? [], StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0)
        {
            return;
        }

        foreach (var (key, channel) in new[] { (Sms, "Sms"), (Email, "Email"), (Qr, "Qr") })
        {
            if (!wanted.Contains(key))
            {
                continue;
            }

            // When the source lacks this channel, the target's own channel of that kind is kept,
            // not removed.
            var config = ChannelOf(source, channel);
            if (config is null)
            {
                continue;
            }

            // Every target channel with this provider name goes first, so the target ends with
            // exactly one, a copy not shared with the source.
            target.DeliveryChannels.RemoveAll(c => string.Equals(c.Provider, channel, StringComparison.OrdinalIgnoreCase));
            target.DeliveryChannels.Add(CloneConfig(config));
        }

        if (wanted.Contains(CloudStorage) && HasCloud(source))
        {
            // The clone is switched off, so the target neither shares the source's object nor
            // uploads anything until it is turned on here.
            var cloud = source.Cloud.Clone();
            cloud.Enabled = false;

            // The account comes across, but not what the other booth chose to upload:
            // those choices start from the defaults here.
            var defaults = new CloudSettings();
            cloud.UploadStrip = defaults.UploadStrip;
            cloud.UploadPhotos = defaults.UploadPhotos;
            cloud.UploadAnimation = defaults.UploadAnimation;
            cloud.UploadAnswers = defaults.UploadAnswers;
            cloud.UploadContacts = defaults.UploadContacts;
            cloud.MaskContacts = defaults.MaskContacts;
            cloud.UploadStatus = defaults.UploadStatus;
            cloud.EventGallery = defaults.EventGallery;
            cloud.Timing = defaults.Timing;
            cloud.RetentionDays = defaults.RetentionDays;
            target.Cloud = cloud;
        }

        if (wanted.Contains(Ai) && HasAi(source))
        {
            target.Ai.Service = source.Ai.Service;
            // A new dictionary, so editing one profile's AI settings never changes the other's.
            target.Ai.Settings = new Dictionary<string, string>(source.Ai.Settings, StringComparer.OrdinalIgnoreCase);

            // As with the cloud above: having a password does not make this studio want
            // every photo it takes sent to a service nobody here turned on asking for.
            target.Ai.Enabled = false;
        }

        if (wanted.Contains(Alerts))
        {
            target.Monitoring.AlertTopic = source.Monitoring.AlertTopic;
            // Rules are rebuilt as new objects so the two profiles never share them.
            target.Monitoring.Alerts = source.Monitoring.Alerts.ToDictionary(
                pair => pair.Key,
                pair => new AlertRule { Enabled = pair.Value.Enabled, Message = pair.Value.Message },
                StringComparer.OrdinalIgnoreCase);
            target.Monitoring.AlertRepeatMinutes = source.Monitoring.AlertRepeatMinutes;
        }
    }

    /// <summary>
    /// The settings values that hide a password, named so a person can see what is being
    /// left out - the secrets the integrations above keep, and which
    /// StripCredentials/StripForSharing removes the same way.
    /// </summary>
    public static IReadOnlyList<string> CredentialsIn(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var names = new List<string>();
        foreach (var channel in profile.DeliveryChannels)
        {
            // AllFields can yield the same key from more than one service. Each key is listed once
            // per channel, under the first service that names it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (service, field) in DeliveryServices.AllFields(channel).Where(x => x.Field.Kind == DeliveryFieldKind.Secret))
            {
                if (seen.Add(field.Key) && channel.Settings.TryGetValue(field.Key, out var value) && !string.IsNullOrEmpty(value))
                {
                    names.Add(service.Name + ": " + field.Label);
                }
            }
        }

        if (!string.IsNullOrEmpty(profile.Cloud.SecretAccessKey))
        {
            names.Add("Cloud storage: secret access key");
        }

        if (!string.IsNullOrEmpty(profile.Payment.Settings.GetValueOrDefault(StripeSecretKeyKey)))
        {
            names.Add("Stripe QR: restricted key");
        }

        if (profile.Ai.HasSecret)
        {
            // One line per secret key across all AI services, under the first service that
            // declares it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var service in AiServices.All)
            {
                foreach (var field in service.Fields.Where(f => f.Kind == AiFieldKind.Secret))
                {
                    if (seen.Add(field.Key) && !string.IsNullOrEmpty(profile.Ai.Get(field.Key)))
                    {
                        names.Add(service.Name + ": " + field.Label);
                    }
                }
            }
        }

        // The alert topic, the monitor page's control PIN and its private link are not
        // passwords to an account, but each still lets whoever holds it reach this booth.
        if (!string.IsNullOrWhiteSpace(profile.Monitoring.AlertTopic))
        {
            names.Add("Fault alerts: ntfy.sh topic");
        }

        if (!string.IsNullOrWhiteSpace(profile.Monitor.RemoteControlPin))
        {
            names.Add("Monitor page: control PIN");
        }

        if (!string.IsNullOrWhiteSpace(profile.Cloud.MonitorLinkKey))
        {
            names.Add("Monitor page: private link code");
        }

        if (!string.IsNullOrEmpty(profile.IosPublish.PackageKey))
        {
            names.Add("iOS publishing: package key");
        }

        return names;
    }

    /// <summary>Whether there is anything here that should not travel beyond this studio.</summary>
    public static bool HasCredentials(Profile profile) => CredentialsIn(profile).Count > 0;

    /// <summary>
    /// Remove every secret.
    ///
    /// Nothing else is touched: the fields that name an account - a bucket, a public
    /// address, which service a studio mails from - are what a studio with the other
    /// password typed in still wants.
    /// </summary>
    public static void StripCredentials(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        profile.DeliveryChannels = profile.DeliveryChannels.Select(DeliveryServices.Sanitized).ToList();
        profile.Cloud = profile.Cloud.Sanitized();
        profile.Ai = profile.Ai.Sanitized();

        // A copy, so the key is removed without touching the settings the old object holds.
        profile.Payment = CloneConfig(profile.Payment);
        // Only the Stripe secret key is removed; every other Payment setting stays.
        profile.Payment.Settings.Remove(StripeSecretKeyKey);

        // Whoever knows the alert topic or the control PIN can read this booth's alerts
        // or control it from the monitor page.
        profile.Monitoring.AlertTopic = "";
        profile.Monitor.RemoteControlPin = "";

        // The publishing credentials belong to one account; they start over empty.
        profile.IosPublish = new IosPublishSettings();
    }

    /// <summary>
    /// The settings values that point somewhere or prove something identifying, as
    /// distinct from CredentialsIn's secrets: the provider an SMS goes through and the
    /// account it is taken against, the bucket pictures are pushed to and where they
    /// can be read back - and the attendant password a booth is unlocked with, which
    /// sits in Security rather than with Cloud though it is no more harmless than the rest.
    /// </summary>
    public static IReadOnlyList<string> AccountReferencesIn(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var names = new List<string>();
        foreach (var channel in profile.DeliveryChannels)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The same once-per-key rule as in CredentialsIn.
            foreach (var (service, field) in DeliveryServices.AllFields(channel).Where(x => x.Field.Account))
            {
                if (seen.Add(field.Key) && channel.Settings.TryGetValue(field.Key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    names.Add(service.Name + ": " + field.Label);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(profile.Cloud.AccountId))
        {
            names.Add("Cloud storage: Cloudflare account id");
        }

        if (!string.IsNullOrWhiteSpace(profile.Cloud.Bucket))
        {
            names.Add("Cloud storage: bucket name");
        }

        if (!string.IsNullOrWhiteSpace(profile.Cloud.AccessKeyId))
        {
            // An identifier rather than a secret, but still the booth's own storage -
            // worth naming alongside the secret.
            names.Add("Cloud storage: access key id");
        }

        if (!string.IsNullOrWhiteSpace(profile.Cloud.PublicBaseUrl))
        {
            names.Add("Cloud storage: public photo address");
        }

        if (!string.IsNullOrWhiteSpace(profile.Security.AdminPasswordHash))
        {
            // A hash rather than the password itself, but still worth naming.
            names.Add("Attendant password");
        }

        return names;
    }

    /// <summary>What a sharable copy names that a person should see before it leaves.</summary>
    public static IReadOnlyList<string> SharingConcernsIn(Profile profile) => CredentialsIn(profile).Concat(AccountReferencesIn(profile)).ToList();

    /// <summary>
    /// Everything StripCredentials removes, plus the identifying settings a studio
    /// sharing its setup without its accounts also passes on more than it meant to.
    ///
    /// Only for a copy that is meant to leave the studio - a profile imported back is
    /// expected to still carry these.
    /// </summary>
    public static void StripForSharing(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // This runs first, so the channels below are rebuilt from already-sanitized ones. The
        // fields to drop are found from each channel's own services.
        StripCredentials(profile);

        profile.DeliveryChannels = profile.DeliveryChannels.Select(channel =>
        {
            var config = CloneConfig(channel);
            foreach (var (_, field) in DeliveryServices.AllFields(channel).Where(x => x.Field.Account))
            {
                config.Settings.Remove(field.Key);
            }

            return config;
        }).ToList();

        profile.Cloud.AccountId = "";
        profile.Cloud.Bucket = "";
        profile.Cloud.AccessKeyId = "";
        profile.Cloud.PublicBaseUrl = "";
        // With the account, bucket and keys blank there is nowhere to upload to, so cloud storage
        // is switched off too.
        profile.Cloud.Enabled = false;

        // Without its password the AI service cannot be used, so it is switched off too.
        profile.Ai.Enabled = false;

        // With the password hash gone nothing could unlock a booth that still asked for
        // a password, so the asking is turned off as well.
        profile.Security.AdminPasswordHash = "";
        profile.Security.UsePassword = false;
        profile.Security.RequirePasswordToExit = false;
        profile.Security.RequirePasswordForStudio = false;
    }

    /// <summary>Every kind, in the order a person is asked about them.</summary>
    public static readonly IReadOnlyList<string> AllKeys = new[] { Sms, Email, Qr, CloudStorage, Ai, Alerts };

    /// <summary>
    /// Only the first match counts, ignoring case. CopyInto leaves the target with one channel per
    /// provider.
    /// </summary>
    private static ProviderConfig? ChannelOf(Profile profile, string channel) =>
        profile.DeliveryChannels.FirstOrDefault(c => string.Equals(c.Provider, channel, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A public photo address alone does not count as a cloud account.
    /// </summary>
    private static bool HasCloud(Profile profile) => !string.IsNullOrWhiteSpace(profile.Cloud.AccountId) ||
        !string.IsNullOrWhiteSpace(profile.Cloud.Bucket) ||
        !string.IsNullOrWhiteSpace(profile.Cloud.AccessKeyId) ||
        !string.IsNullOrEmpty(profile.Cloud.SecretAccessKey);

    /// <summary>
    /// A chosen service with no non-blank setting does not count as set up.
    /// </summary>
    private static bool HasAi(Profile profile) => profile.Ai.Settings.Any(pair => !string.IsNullOrWhiteSpace(pair.Value));

    /// <summary>
    /// The dictionary is copied, so removing a key from the copy leaves the original's settings
    /// alone.
    /// </summary>
    private static ProviderConfig CloneConfig(ProviderConfig config) => new()
    {
        Provider = config.Provider,
        Settings = new Dictionary<string, string>(config.Settings),
    };
}
