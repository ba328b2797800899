/*
 * Nested helper classes hold the state and callbacks that MainWindow's lambdas and async prompts
 * capture. The number prompt stores its prompt and starting values on the window, shows the picker
 * overlay, and waits on a shared completion source. Either the picker or a timeout can complete
 * that source, and the window is reset when the wait ends. The other helpers match a phone by Id,
 * resolve assets and layouts against the current profile, and copy session and day records into
 * history rows, leaving out prints or revenue when the monitor settings hide them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App
{
    public partial class MainWindow : Window
    {
        #region Number-keypad prompts (numeric pickers replacing spin-boxes / fields)

        private sealed partial class da
        {
            /// <summary>
            /// Resolves to whatever completes boq._pendingNumber, which is the picker's own value
            /// or null when the timer fires first.
            /// </summary>
            internal async Task<int?> Aj4()
            {
                boq._popupName = name;
                boq._numberPrompt = prompt;
                // The low bound and starting value come from the prompt's Safe helpers, not its
                // raw fields.
                boq._numberLow = prompt.SafeRange().Item1;
                boq._numberValue = prompt.SafeStart();
                boq._pendingNumber = new TaskCompletionSource<int?>();
                boq.StyleNumberPicker(prompt);
                boq.RefreshNumberPicker();
                boq.NumberPickerScrim.Visibility = Visibility.Visible;
                // A timeout of 0 or less becomes 30 seconds, and anything below 5 is raised to 5,
                // so a value of 2 waits 5 seconds.
                int seconds = ((prompt.TimeoutSeconds <= 0) ? 30 : prompt.TimeoutSeconds);
                TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(5, seconds));
                DispatcherTimer timer = new DispatcherTimer
                {
                    Interval = timeout
                };
                timer.Tick += delegate
                {
                    // TrySetResult does nothing if the picker already completed the task, so a
                    // late tick cannot throw.
                    boq._pendingNumber?.TrySetResult(null);
                };
                timer.Start();
                try
                {
                    return await boq._pendingNumber.Task;
                }
                finally
                {
                    // Clearing _pendingNumber and hiding the scrim on every exit path stops later
                    // picker input from completing a prompt that is already finished.
                    timer.Stop();
                    boq.NumberPickerScrim.Visibility = Visibility.Collapsed;
                    boq._pendingNumber = null;
                    boq._popupName = null;
                }
            }
        }

        private sealed class dg
        {
            public PairedPhone phone;

            /// <summary>
            /// Matches a paired phone by Id only, so two instances with the same Id count as the
            /// same phone.
            /// </summary>
            internal bool bpe(PairedPhone p)
            {
                return p.Id == phone.Id;
            }
        }

        #endregion

        private sealed partial class dj
        {
            public MainWindow bpi;

            public string sentBefore;

            public MonitorSettings monitor;

            public CloudSettings cloud;

            public string profileId;

            public string pin;

            public string monitorKey;

            public (string Iv, string Tag, string HmacSig, byte[] WrappedKey, string KeyId)? keyed;

            public string boothId;

            public string profilesRoot;

            public List<(string Name, string Value)> formContacts;

            public MonitorFilesState state;

            public List<(string Name, StripLayout Layout)> strips;

            public Func<string, string> resolve;

            public Dictionary<string, string> tokens;

            public Func<SessionRecord, HistorySession> bpj;

            public Func<(HistoryDay, IReadOnlyList<HistorySession>), HistoryDay> bpk;

            internal (string Name, StripLayout Layout) bpl(OverlayDesign d)
            {
                // Pairs the design name with the Clone() of the layout that OverlaySwaps looks up
                // in the current profile.
                return (d.Name, OverlaySwaps.LayoutOf(bpi._profile, d.Name).Clone());
            }

            internal string bpm(string relativePath)
            {
                return ProfileLoader.ResolveAsset(bpi._profile, relativePath);
            }

            internal HistorySession bpo(SessionRecord r)
            {
                // AmountPaid is carried over only when monitor.ShowRevenue is true. Otherwise the
                // session's amount is null.
                return new HistorySession(r.Code, r.StartedUtc, r.Kind, r.PhotoCount, r.PrintCount, monitor.ShowRevenue ? r.AmountPaid : null);
            }

            internal HistoryDay bpp((HistoryDay Day, IReadOnlyList<HistorySession>) d)
            {
                HistoryDay historyDay = d.Day;
                // With ShowPrints false and ShowRevenue true, Prints becomes null and Revenue
                // keeps the day's value.
                historyDay.Prints = (monitor.ShowPrints ? d.Day.Prints : null);
                historyDay.Revenue = (monitor.ShowRevenue ? d.Day.Revenue : null);
                return historyDay;
            }
        }
    }
}
