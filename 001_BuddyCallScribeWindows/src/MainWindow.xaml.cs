using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BuddyCallScribe.Core;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace BuddyCallScribe.Windows;

public sealed record TranscriptRow(double Start, string? Speaker, string Text)
{
    public string Clock
    {
        get
        {
            // NaN, infinite and negative starts show as 00:00, since FromSeconds throws on NaN or
            // infinity.
            var seconds = TimeSpan.FromSeconds(double.IsFinite(Start) ? Math.Max(0, Start) : 0);
            // hh drops whole days, so 90000 seconds shows 01:00:00.
            return seconds.ToString(Start >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss");
        }
    }
}
