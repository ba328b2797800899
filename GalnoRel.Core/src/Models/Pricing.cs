using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

// Pricing.cs - how the booth charges, counts prints and takes payment.

[JsonConverter(typeof(PriceModeConverter))]
public enum PriceMode { ChargeTheValue, PerUnit, PriceList, Unknown }

/// <summary>
/// As with PriceMode, JSON goes through a dedicated converter rather than default enum handling, so
/// check it when adding a member.
/// </summary>
[JsonConverter(typeof(PrintCountUnitConverter))]
public enum PrintCountUnit { Prints, Sheets }

/// <summary>What a number the guest picks stands for.</summary>
public enum NumberMeaning { PrintCount, Remember }

/// <summary>When the card reader accepts payment.</summary>
public enum ReaderAvailability { OnlyWhileAskingForPayment, WheneverTheBoothIsRunning }

public enum PrinterLifecycle { Current, InService, EndOfLife }
