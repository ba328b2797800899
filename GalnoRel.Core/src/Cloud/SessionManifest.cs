using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// The facts the cloud layer needs about one just-finished session: what was taken and made.
/// </summary>
public sealed record SessionFacts
{
    /// <summary>The session's code. Every cloud path is keyed on it.</summary>
    public required string Code { get; init; }

    public required DateTime WhenUtc { get; init; }

    /// <summary>Which shared profile the session ran under.</summary>
    public string ProfileName { get; init; }

    /// <summary>What the guest asked for, carried rather than recomputed.</summary>
    public string Kind { get; init; }

    /// <summary>Which path made it.</summary>
    public string Mode { get; init; }

    /// <summary>What was actually taken, after any retakes — not the profile's shot list.</summary>
    public int PhotoCount { get; init; }

    public int PrintCount { get; init; }

    public string? Filter { get; init; }

    public string? Design { get; init; }

    /// <summary>Whether each piece was made at all.</summary>
    public bool HasStrip { get; init; }

    public bool HasAnimation { get; init; }

    public bool HasVideo { get; init; }

    /// <summary>Whether an AI edit was kept, so there is an original photo to go with each edited one.</summary>
    public bool HasAi { get; init; }

    /// <summary>Whether the monitor also recorded video of the session. Carried in so the manifest need not look.</summary>
    public bool HasRecording { get; init; }

    public IReadOnlyDictionary<string, string>? Answers { get; init; }

    /// <summary>The email or whatsapp, still raw here. Masked or not is the upload policy's decision, not the caller's.</summary>
    public string? Contact { get; init; }
}

/// <summary>
/// The small record a session leaves on the shared drive — one file, one session, persisted.
/// </summary>
public sealed record SessionManifest
{
    public int Version { get; init; } = 1;
    public required string Code { get; init; }
    public DateTime WhenUtc { get; init; }
    public string? Profile { get; init; }
    public string? Kind { get; init; }
    public string? Mode { get; init; }
    public int Photos { get; init; }
    public int Prints { get; init; }

    public string? Filter { get; init; }

    public string? Design { get; init; }
    public IReadOnlyList<string> Files { get; init; } = [];

    /// <summary>The monitor recording's filename.</summary>
    public string? MonitorRecording { get; init; }

    public IReadOnlyDictionary<string, string>? Answers { get; init; }

    public string? Contact { get; init; }

    public bool Repost { get; init; }

    /// <summary>
    /// Fails fast on null input, before any file list is built.
    /// </summary>
    public static SessionManifest Build(SessionFacts facts, CloudSettings settings)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(settings);

        var files = new List<string>();
        if (settings.UploadStrip && facts.HasStrip)
            files.Add(CloudPaths.Strip(facts.Code));

        if (settings.UploadPhotos)
        {
            // Photo paths are numbered from 1. A zero count lists no photos.
            for (var i = 1; i <= facts.PhotoCount; i++)
                files.Add(CloudPaths.Photo(facts.Code, i));

            // Originals are listed only when photos are uploaded, one per photo. So 3 photos with
            // an AI edit gives 6 entries.
            if (facts.HasAi)
            {
                for (var i = 1; i <= facts.PhotoCount; i++)
                    files.Add(CloudPaths.Original(facts.Code, i));
            }
        }

        if (settings.UploadAnimation && facts.HasAnimation)
            files.Add(CloudPaths.Animation(facts.Code));

        // The video and the monitor recording are listed whatever the upload settings say.
        if (facts.HasVideo)
            files.Add(CloudPaths.Video(facts.Code));

        if (facts.HasRecording)
            files.Add(CloudPaths.Recording(facts.Code));

        // A blank or whitespace-only contact stays null even when contacts are uploaded. Otherwise
        // it is masked, or trimmed if unmasked.
        string? contact = null;
        if (settings.UploadContacts && !string.IsNullOrWhiteSpace(facts.Contact))
            contact = settings.MaskContacts ? ContactMask.Apply(facts.Contact) : facts.Contact.Trim();

        return new SessionManifest
        {
            Code = facts.Code,
            WhenUtc = facts.WhenUtc,
            Profile = facts.ProfileName,
            Kind = facts.Kind,
            Mode = facts.Mode,
            Photos = settings.UploadPhotos ? facts.PhotoCount : 0,
            Prints = facts.PrintCount,
            Filter = facts.Filter,
            Design = facts.Design,
            Files = files,
            Answers = settings.UploadAnswers ? facts.Answers : null,
            Contact = contact,
            Repost = RepostCheckbox.SaidYes(facts.Answers),
        };
    }
}
