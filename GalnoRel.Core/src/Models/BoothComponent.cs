namespace GalnoRel.Core.Models;

/// <summary>The parts of a booth. The kiosk also reports its own screen (Ui), the profile's files
/// (Profile), the PC itself (Computer), and a failure it can't place (Unknown).</summary>
public enum BoothComponent { Camera, Printer, Delivery, Storage, Payment, Ui, Profile, Computer, Unknown }
