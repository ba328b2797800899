using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Core.Security;
using GalnoRel.Core.Licensing;
using GalnoRel.Core.Updates;
using GalnoRel.Core.Cloud;
using GalnoRel.Ai;
using GalnoRel.Camera;
using GalnoRel.Payment;
using GalnoRel.Printing;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Admin;
using GalnoRel.App.Editor;
using GalnoRel.App.Studio;

namespace GalnoRel.App.Studio;

public partial class StudioWindow
{
    /// <summary>How often the work strip checks the camera, printer and card reader.</summary>
    private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How often the sidebar's license badge checks whether the license has run out.
    /// </summary>
    private static readonly TimeSpan LicenseBadgeRefreshInterval = TimeSpan.FromMinutes(30);

    /// <summary>Below this width the rail, header and pages tighten up.</summary>
    private const double CompactWidth = 1240;

    /// <summary>Whether the compact layout is applied; unset until the first layout pass.</summary>
    private bool? _compact;

    /// <summary>
    /// Rebuilds the rail and the chrome that share its width, when the width crosses the line.
    /// </summary>
    private void ApplyCompactLayout()
    {
        // Before the first layout ActualWidth is 0, which counts as wide. Below 1240 the layout is
        // compact.
        bool compact = RootGrid.ActualWidth > 0 && RootGrid.ActualWidth < CompactWidth;
        // Acts only when the width crosses 1240. _compact starts null, so the first pass always
        // applies.
        if (compact == _compact) return;
        _compact = compact;

        // The rail narrows from 248 to 204.
        RailColumn.Width = new System.Windows.GridLength(compact ? 204 : 248);
        PageHeader.Padding = compact ? new Thickness(18, 10, 18, 0) : new Thickness(24, 16, 24, 0);
        ConnectionBar.Padding = compact ? new Thickness(18, 5, 18, 5) : new Thickness(28, 7, 28, 7);
        ContentFrame.Padding = compact ? new Thickness(18, 14, 8, 12) : new Thickness(28, 24, 16, 24);

        // The tabs' details trade away first, and come back on their own.
        if (_tabPage is not null) ShowTabStrip(_tabPage, _tabSelected);
    }

    private void ShowInterfaceZoom()
    {
        ZoomText.Text = $"{Math.Round(UiScale.Zoom * 100)}%";
        // The 0.001 margin lets a zoom that lands on the first or last step, give or take
        // rounding, disable its button.
        ZoomOutButton.IsEnabled = UiScale.Zoom > UiScale.ZoomSteps[0] + 0.001;
        ZoomInButton.IsEnabled = UiScale.Zoom < UiScale.ZoomSteps[^1] - 0.001;
    }
}
