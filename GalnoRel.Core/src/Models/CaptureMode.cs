using System.Text.Json.Serialization;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Core.Models;

/// <summary>How a session's captures are spaced — one countdown per shot, or one before a burst.</summary>
public enum CaptureMode { CountdownEachShot, OneCountdownThenBurst }
