namespace GalnoRel.Core.Models;

/// <summary>The parts of a booth.</summary>
public enum BoothComponent { Camera, Printer, Delivery, Storage, Payment }
