using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>How a photo's background is replaced — not at all, by AI, or by chroma key.</summary>
public enum BackgroundReplacementMode { Off, Ai, Chroma }
