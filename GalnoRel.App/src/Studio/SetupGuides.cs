/*
 * Maps a settings section id to a set of signup instructions for the matching outside service, or
 * to null when the id has no guide. Get lower-cases the id and switches on it, and each known id
 * returns a SetupGuide record built fresh on every call. Each record holds a title, a short intro,
 * the ordered steps, a starting address, extra notes and a checked label. Nothing is cached or
 * shared between calls, so the class has no state and no call order to respect.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace GalnoRel.App.Studio;

/// <summary>
/// Step-by-step signup instructions for the settings dialog's SETUP GUIDE. Each guide
/// carries the date its copy was checked, because these pages change faster than this
/// code does.
/// </summary>
public sealed record SetupGuide(
    string Title,
    string Intro,
    IReadOnlyList<string> Steps,
    string Url,
    IReadOnlyList<string> Notes,
    string Checked);

/// <summary>
/// Holds no fields, so every Get call builds a new record with new step and note arrays, and one
/// caller never sees another caller's instances.
/// </summary>
public static class SetupGuides
{
    /// <summary>The guide for a settings section id, or null when there is none.</summary>
    public static SetupGuide? Get(string? id)
    {
        switch (id?.ToLowerInvariant())
        {
            // Each step text names a field in the dialog by its on-screen label, such as Textbelt
            // key. Most guides end by sending the user to Test under Delivery, so they finish with
            // a check the user can run at once.
            case "textbelt":
                // The arguments follow the record's positional order: Title, Intro, Steps, Url,
                // Notes, Checked. The string arrays satisfy IReadOnlyList<string> and keep their
                // order, so the first array entry is step one.
                return new SetupGuide(
                    "Textbelt",
                    "A text-message key with no account to keep. About five minutes. Pay as you go.",
                    new[]
                    {
                        "Open textbelt.com and press \"Create an API key\" (also shown as \"Generate an API key\").",
                        "On the purchase page, choose the region your guests' phones are in (\"US/Canada\" for most booths). The page shows the price per text and the packages.",
                        "Pick a package and pay by card. Cards go through Stripe and are charged once. There is no subscription.",
                        "The page then shows \"Your new API key. Save it!\". Copy it now and paste it into Textbelt key here.",
                        "Press Test under Delivery to send yourself one text.",
                    },
                    "https://textbelt.com/",
                    new[]
                    {
                        "Texts with a link (the booth's photo link) need Textbelt's URL whitelist form once, or they may be dropped. It is linked from the purchase page.",
                        "The free key \"textbelt\" sends one text a day for trying things out. A real event needs a paid key.",
                        "Unused texts are refunded within 30 days of purchase.",
                    },
                    "6 September 2026");

            // Two separate credentials go into two fields here, a username and an API key, and the
            // step text says which dashboard value goes into which.
            case "clicksend":
                // The From step says it is optional, so a reader can skip that part and still
                // reach the Test step.
                return new SetupGuide(
                    "ClickSend",
                    "A text-message account billed by the message, with a dashboard. About ten minutes.",
                    new[]
                    {
                        "Open clicksend.com and press \"Sign up\". Confirm your email and sign in to the dashboard.",
                        "Add credit under the account's billing area. Messages come out of a prepaid balance.",
                        "Press the key icon at the top right of the dashboard (labeled \"API Credentials\").",
                        "Copy the Username (usually your sign-in email) into ClickSend username here, and the API Key into ClickSend API key.",
                        "Optionally set a From name or number under \"From (optional)\", then press Test under Delivery.",
                    },
                    "https://www.clicksend.com/",
                    new[]
                    {
                        "Sending to US numbers may need a registered sender. ClickSend's dashboard walks you through it.",
                        "A subaccount has its own credentials under Account, then Subaccounts.",
                    },
                    "6 September 2026");

            // Steps four and five are alternatives, not a sequence. One applies to a toll-free
            // number and the other to a local number, and the reader follows only the one for the
            // number they bought.
            case "twilio":
                // The intro warns of a delay of days, unlike the minutes quoted by the other
                // guides, because sending waits on registration by the provider.
                return new SetupGuide(
                    "Twilio",
                    "A number to rent and, in the US, registration before it can send. Allow a few days.",
                    new[]
                    {
                        "Open twilio.com, press \"Sign up\" and finish the trial sign-up, then upgrade the account. Registration below needs a paid account.",
                        "On the Console home page, the \"Account Info\" panel shows the Account SID (it starts with AC) and the Auth Token behind a \"Show\" link. Copy both here.",
                        "In the Console go to Phone Numbers, then Manage, then \"Buy a number\". Pick one with SMS checked and buy it. Paste it into Twilio number here in the form +15551234567.",
                        "For a US toll-free number: complete Toll-Free Verification from the number's page (free, usually a few days). Texts to the US and Canada are blocked until it is approved.",
                        "For a US local (10-digit) number instead: complete A2P 10DLC registration under Messaging, then Regulatory Compliance. Twilio also asks you to put the number in a Messaging Service.",
                        "Press Test under Delivery once the number shows as verified or registered.",
                    },
                    "https://console.twilio.com/",
                    new[]
                    {
                        "A trial account can only text numbers you have verified, and prefixes every message with a trial notice.",
                        "Treat the Auth Token like a password. The Console lets you rotate it if it leaks.",
                    },
                    "6 September 2026");

            // The sender-verification step comes before key creation because, as the step text
            // says, the service refuses to send from an unverified address, even for a test.
            case "brevo":
                // The intro quotes a daily free allowance, which the reader can weigh against the
                // expected event volume.
                return new SetupGuide(
                    "Brevo",
                    "Free for 300 emails a day, which covers most events. About ten minutes, including verifying the address you send from.",
                    new[]
                    {
                        "Open brevo.com and press \"Sign up free\". Confirm your email and sign in.",
                        "Verify the address guests will see the photos come from: open Senders & IP (under your account menu), press \"Add a sender\", enter the name and address, and click the link Brevo emails you. Brevo refuses to send from an unverified address, even for a test.",
                        "Open your account menu at the top right and choose Settings, then SMTP & API, then the \"API Keys & MCP\" tab.",
                        "Press \"Generate a new API key\", give it a name such as GalnoRel, leave the expiry as you like, and press Generate.",
                        "Copy the key into Brevo API key here. It is shown only once. Put the verified address into From address.",
                        "Press Test under Delivery to email yourself a photo.",
                    },
                    "https://app.brevo.com/",
                    new[]
                    {
                        "The free plan carries a small Brevo logo in the footer of each email. Paid plans remove it.",
                        "If you own a domain, authenticating it under Senders & IP, then Domains, keeps the emails out of spam folders.",
                    },
                    "6 September 2026");

            // The first four steps are specific to Gmail. The fifth step covers any other
            // provider, so a reader using another mailbox skips straight to it.
            case "smtp":
                // The notes explain a specific 535 error text, tying the most common Gmail failure
                // to its two causes: the wrong password or 2-Step Verification turned off.
                return new SetupGuide(
                    "Your own mailbox (SMTP)",
                    "Send from an address you already have. A Gmail address needs an app password, made once. Other providers publish their own SMTP details.",
                    new[]
                    {
                        "For Gmail: open myaccount.google.com, choose Security, and turn on 2-Step Verification if it is off. App passwords need it.",
                        "Still under Security, open \"App passwords\" (search for it in the account settings if it is not listed), type a name such as GalnoRel and press Generate.",
                        "Copy the 16-character password into Password here. It is shown only once. Put the full Gmail address into Username and From address.",
                        "Use smtp.gmail.com as the SMTP host, 587 as the port, and leave Use SSL on.",
                        "For another provider (Outlook.com, a business mailbox, a web host): find its \"SMTP settings\" help page and copy the host, port and whether SSL/TLS is used. The username is almost always the full address.",
                        "Press Test under Delivery to email yourself a photo.",
                    },
                    "https://myaccount.google.com/security",
                    new[]
                    {
                        "A \"535 Username and Password not accepted\" error from Gmail means the ordinary account password was used instead of the app password, or 2-Step Verification is off.",
                        "Mail providers cap how many messages an ordinary mailbox may send in a day. For a busy event a service like Brevo is safer.",
                    },
                    "6 September 2026");

            // The steps mirror the brevo guide: verify a sender first, then create a key that is
            // shown only once, then fill in From address.
            case "sendgrid":
                // It carries a single note, so Notes can hold just one entry. A caller should not
                // expect a fixed number of notes.
                return new SetupGuide(
                    "SendGrid",
                    "Twilio's email service. A verified sender and one API key. About ten minutes.",
                    new[]
                    {
                        "Open sendgrid.com, press \"Start for free\" and finish the sign-up.",
                        "Verify the address guests will see: Settings, then Sender Authentication, then \"Verify a Single Sender\". Fill in the form, press Create, and click the link in the email SendGrid sends.",
                        "Go to Settings, then API Keys, and press \"Create API Key\".",
                        "Name it GalnoRel, choose \"Full Access\" (or Custom Access with Mail Send), and press \"Create & View\".",
                        "Copy the key into SendGrid API key here. It is shown only once. Put the verified address into From address.",
                        "Press Test under Delivery.",
                    },
                    "https://app.sendgrid.com/",
                    new[]
                    {
                        "Authenticating your own domain under Sender Authentication removes the \"via sendgrid\" note some mail apps show.",
                    },
                    "6 September 2026");

            // Unlike the mail and text guides, this one collects a cloud name and an upload preset
            // name, not a secret key.
            case "cloudinary":
                // The single note explains the risk that comes with the unsigned preset the steps
                // ask for, and how to limit it.
                return new SetupGuide(
                    "Cloudinary",
                    "Hosts the photos online so a QR code works after guests leave the venue. Free for a booth's volumes. About ten minutes.",
                    new[]
                    {
                        "Open cloudinary.com, press \"Sign up for free\" and finish the sign-up.",
                        "Your Cloud name is shown at the top of the Console's Dashboard (and in the product environment picker at the top left). Copy it into Cloud name here.",
                        "Open Settings (the cog), then the Upload tab, then \"Upload presets\" (console.cloudinary.com/app/settings/upload/presets).",
                        "Press \"Add Upload Preset\", give it a name such as galnorel, and set Signing mode to \"Unsigned\". Save.",
                        "Type that preset name into Upload preset here, then press Test under Delivery.",
                    },
                    "https://console.cloudinary.com/",
                    new[]
                    {
                        "Unsigned means anyone who knows the preset name could upload to your account. Keep the name unguessable and delete the preset when the booth is retired.",
                    },
                    "6 September 2026");

            // A C# or-pattern lets three ids, "cloud", "cloudflare" and "r2", return the same
            // guide. Because of the earlier lower-casing, "R2" and "Cloudflare" match too.
            case "cloud" or "cloudflare" or "r2":
                // This is the longest guide, with eight steps. Step six warns against copying the
                // token value that the dashboard shows first, because only the access key pair
                // works in these fields. The last step ends with Test connection rather than the
                // Delivery test.
                return new SetupGuide(
                    "Cloudflare R2",
                    "Your own storage for lasting photo links, the monitor page and the microsite. 10 GB is free. About ten minutes, nearly all of it on Cloudflare's site.",
                    new[]
                    {
                        "Open dash.cloudflare.com and sign up or sign in. In the left menu choose \"R2 object storage\". The first time, Cloudflare asks for a card to enable R2. The free 10 GB stays free.",
                        "Press \"Create bucket\", name it (for example galnorel-photos), keep the default location, and press Create. Type the name into Bucket name here.",
                        "Your Account ID is shown on the R2 page under \"Account details\" (and on the right of the account home page). Copy it into Account ID.",
                        "Back on the R2 overview page, press \"Manage API tokens\" (on the right, or under the API menu. Older layouts put it under Account details as \"Manage\" beside API Tokens). Then press \"Create API token\". An Account or a User token both work.",
                        "Give the token a name, choose the permission \"Object Read & Write\", choose \"Apply to specific buckets only\" and pick the bucket you just made, leave TTL at Forever so it never expires, and press Create API Token.",
                        "The page that follows shows three things. Copy the Access Key ID into Access Key ID here and the Secret Access Key into Secret Access Key. The secret is shown only once. Ignore the \"Token value\" at the top. That is for Cloudflare's own API and will not work here.",
                        "To hand out links, open the bucket, choose Settings, and under \"Public Development URL\" press Enable (type allow to confirm). Copy the address it shows (it ends in r2.dev) into Public address.",
                        "Press Test connection here, then check \"Send photos and status to the cloud\".",
                    },
                    "https://dash.cloudflare.com/?to=/:account/r2",
                    new[]
                    {
                        "The r2.dev address is rate-limited and meant for trying things out. For a booth in service, add a custom domain instead: bucket Settings, then Custom Domains, then Add. The domain has to be on Cloudflare already.",
                        "The keep rule (deleting photos after N days) can be set from here with the Apply button, or in Cloudflare under the bucket's Settings, then Object lifecycle rules.",
                    },
                    "22 September 2026");

            // The image-generation guides end with "Test the key" rather than Test under Delivery,
            // because the step text points to a different button for these sections.
            case "gemini":
                // The second note asks the operator to tell guests that photos leave the booth for
                // processing.
                return new SetupGuide(
                    "Google Gemini (Nano Banana)",
                    "One key from Google AI Studio. Free to try. A card turns on the paid rate per photo. About five minutes.",
                    new[]
                    {
                        "Open aistudio.google.com and sign in with a Google account.",
                        "Open the \"API keys\" page (aistudio.google.com/apikey) and press \"Create API key\". Pick or create a Google Cloud project when it asks.",
                        "Copy the key into API key here.",
                        "For paid use, which event volumes need, press \"Upgrade\" in AI Studio's left menu, or enable Cloud Billing on that project, and add a card.",
                        "Press \"Test the key\" here. A small test picture comes back within a few seconds.",
                    },
                    "https://aistudio.google.com/apikey",
                    new[]
                    {
                        "Without billing, the key runs at the free tier's limits, meant for trying things out, not an event.",
                        "Photos are sent to Google to be transformed. Say so on the screen where guests choose an AI look.",
                    },
                    "6 September 2026");

            // The billing steps come before the key step here, because the intro describes the
            // account as running on a prepaid balance.
            case "openai":
                // The note advises topping up ahead of time, because rate limits rise only as
                // credit is used.
                return new SetupGuide(
                    "OpenAI (GPT Image)",
                    "A key from the OpenAI platform and a prepaid balance. About five minutes.",
                    new[]
                    {
                        "Open platform.openai.com and sign in or sign up. A ChatGPT login works.",
                        "Open Settings from the left sidebar, then Billing, press \"Add payment method\" and enter a card.",
                        "Press \"Add credit\" and choose an amount. The platform runs on prepaid credit, and the minimum top-up is small.",
                        "Open Settings, then \"API keys\", press \"Create new secret key\", name it GalnoRel and press Create.",
                        "Copy the key into API key here. It is shown only once. Then press \"Test the key\".",
                    },
                    "https://platform.openai.com/api-keys",
                    new[]
                    {
                        "A new account starts with low rate limits that rise as credit is used. Top up the balance a few days before a first big event.",
                    },
                    "6 September 2026");

            // Step three gives the key prefix, key_, so the user can check they copied the right
            // value.
            case "fal":
                // The note ties cost to the model chosen in the dialog, not to the key.
                return new SetupGuide(
                    "fal.ai",
                    "Many image models behind one key, billed per generation. About five minutes.",
                    new[]
                    {
                        "Open fal.ai and press \"Sign in\" to create an account (GitHub or Google sign-in works).",
                        "In the dashboard's left menu open \"API Keys\" (fal.ai/dashboard/keys) and press \"Add Key\". Name it GalnoRel and press \"Create Key\".",
                        "Copy the key into API key here. It starts with key_ and is shown only once.",
                        "Open Billing in the dashboard and add a card, or top up, so generations are not blocked by a zero balance.",
                        "Press \"Test the key\" here.",
                    },
                    "https://fal.ai/dashboard/keys",
                    new[]
                    {
                        "Each model has its own price per image. The model picked here decides the cost.",
                    },
                    "6 September 2026");

            // Step three gives the token prefix, r8_, which serves the same check as the prefix in
            // the fal guide.
            case "replicate":
                // The note explains that billing by the second makes the cost per photo depend on
                // the speed of the model.
                return new SetupGuide(
                    "Replicate",
                    "Models billed by the second of compute. A token and a card. About five minutes.",
                    new[]
                    {
                        "Open replicate.com and sign in with GitHub, Google or email.",
                        "Open Account, then \"API tokens\" (replicate.com/account/api-tokens), give the token a name such as GalnoRel and press Create.",
                        "Copy the token into API key here. It starts with r8_.",
                        "Open Account, then Billing, and add a card. A new account can run a few generations free before Replicate asks for one.",
                        "Press \"Test the key\" here.",
                    },
                    "https://replicate.com/account/api-tokens",
                    new[]
                    {
                        "Billing is by the second, so a slow model costs more per photo than a fast one.",
                    },
                    "6 September 2026");

            // With four steps, this is the shortest of the image-service guides. Credits come
            // before the key because every image draws on them.
            case "bfl":
                // The note says usage is counted per project, which matters when one account holds
                // several keys.
                return new SetupGuide(
                    "Black Forest Labs (FLUX)",
                    "FLUX straight from its makers, on prepaid credits. About five minutes.",
                    new[]
                    {
                        "Open dashboard.bfl.ai, register, and confirm your email. A default organization and project are made for you.",
                        "In the left menu under API open \"Credits\" and press \"Add Credits\". One credit is one US cent, and every image comes out of them.",
                        "Under API open \"Keys\" and press \"Add Key\". Name it GalnoRel.",
                        "Copy the key into API key here. It is shown only once. Then press \"Test the key\".",
                    },
                    "https://dashboard.bfl.ai/",
                    new[]
                    {
                        "Keys belong to a project. Usage and spend are counted per project in the dashboard.",
                    },
                    "6 September 2026");

            // This guide needs no account and no secret. The topic name is the only value entered,
            // and step three says to enter the bare name, not a web address.
            case "ntfy":
                // The notes carry the topic name rules: letters, digits, hyphen and underscore
                // only, and a name hard to guess, because anyone who guesses it can read the
                // alerts.
                return new SetupGuide(
                    "ntfy phone alerts",
                    "A push notification when the booth needs you. No account: a topic name is the whole setup. Two minutes.",
                    new[]
                    {
                        "Install the ntfy app on your phone: Google Play or F-Droid on Android, the App Store on iPhone.",
                        "Open the app and press the + (\"Subscribe to topic\"). Type a long, made-up topic name (like galnorel-a8k2-hallway) and subscribe.",
                        "Type exactly the same topic name into ntfy topic here. The name on its own, not the ntfy.sh web address.",
                        "Press \"Send a test alert\" here. The phone buzzes within a second or two.",
                    },
                    "https://ntfy.sh/",
                    new[]
                    {
                        "Anyone who guesses the topic name can read the alerts, so make it unguessable and never use a plain word.",
                        "Topic names take letters, digits, \"-\" and \"_\" only. A dot or a space is refused by ntfy.",
                        "Alerts go out for faults and recoveries, not for ordinary sessions.",
                        "ntfy.sh is a free public server. A missed alert never stops the booth.",
                    },
                    "6 September 2026");

            // Reached for a null id, an empty id and any id not listed above, including ids with
            // surrounding spaces.
            default:
                // Callers must handle null, since a settings section with no guide gets nothing to
                // show.
                return null;
        }
    }
}
