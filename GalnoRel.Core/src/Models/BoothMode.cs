using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>The shapes a booth offers — closed, paper and digital, or digital only.</summary>
public enum BoothMode { Closed, PrintAndDigital, DigitalOnly }
