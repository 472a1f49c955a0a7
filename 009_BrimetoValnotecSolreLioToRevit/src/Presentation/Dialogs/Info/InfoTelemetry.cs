/*
 * Records the Info window's analytics: it times each opening, keeps the distinct slide names
 * viewed, and forwards every event through Send. WindowOpened restarts the clock and clears the
 * set, SlideViewed adds to it, and WindowClosed reports both. Send drops events when there is no
 * analytics service and turns a throwing send into a logged Warning.
 */
using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// The analytics for the Info window. Every call is wrapped and a send failure
/// is a Warning: Info must still open with analytics switched off, and a broken analytics
/// instance must not close the window on the user.
/// </summary>
public sealed class InfoTelemetry
{
    private readonly IAnalyticsService? _analytics;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Also set in the constructor, so a WindowClosed with no WindowOpened measures from
    /// construction.
    /// </summary>
    private DateTime _openedAt;
    /// <summary>
    /// A set, so revisiting counts once: about, products, about gives a count of 2.
    /// </summary>
    private readonly HashSet<string> _viewed = new();

    public InfoTelemetry(IAnalyticsService? analytics, Func<DateTime>? utcNow = null)
    {
        _analytics = analytics;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _openedAt = _utcNow();
    }

    public int SlidesViewedCount => _viewed.Count;

    public void WindowOpened(string entryPoint, string initialSlide, UpdateStatus updateStatus)
    {
        _openedAt = _utcNow();
        _viewed.Clear();
        // Each opening sends two events, the opening and a version view.
        Send(a => a.TrackInfoWindowOpened(entryPoint, initialSlide, updateStatus.ToAnalyticsValue()));
        Send(a => a.TrackVersionViewed());
    }

    public void SlideViewed(string slideName, int slideIndex, string navigationMethod)
    {
        _viewed.Add(slideName);
        Send(a => a.TrackInfoSlideViewed(slideName, slideIndex, navigationMethod));
    }

    public void WindowClosed(string closeMethod, string lastSlide)
    {
        // Clamped at zero if the clock steps back; the cast truncates, so 59.9 seconds reports 59.
        var seconds = (int)Math.Max(0, (_utcNow() - _openedAt).TotalSeconds);
        Send(a => a.TrackInfoWindowClosed(closeMethod, lastSlide, _viewed.Count, seconds));
    }

    public void UpdateChecked(string trigger, UpdateCheckResult result) =>
        Send(a => a.TrackUpdateCheckCompleted(trigger, result.Status.ToAnalyticsValue(),
            result.InstalledVersion.ToString(), result.LatestVersion?.ToString(), result.FailureReason));

    public void DownloadClicked(Version installed, Version? latest) =>
        Send(a => a.TrackUpdateDownloadClicked(installed.ToString(), latest?.ToString(), "about_slide"));

    public void LinkClicked(string linkName, string slideName) =>
        Send(a => a.TrackInfoLinkClicked(linkName, slideName));

    public void ProductClicked(string productName, int position, string destinationUrl) =>
        Send(a => a.TrackTrimbleProductClicked(productName, position, destinationUrl));

    private void Send(Action<IAnalyticsService> send)
    {
        // A null service means analytics is off: nothing is sent and nothing is logged.
        if (_analytics == null)
            return;

        try
        {
            send(_analytics);
        }
        catch (Exception ex)
        {
            Log.Warning($"[INFO] An analytics event could not be sent: {ex.Message}");
        }
    }
}
