/*
 * Declares five camera sources, nine copy areas and three copy-note kinds.
 */
namespace GalnoRel.Core.Ios;

public enum IosCameraSource { Front, Back, BackUltraWide, Usb, Dslr }

public enum IosCopyArea
{
    Screens, PhotoStrip, Filters, Session, Prices, Delivery, GuestPage, Bookings, Cloud
}

public enum IosCopyNoteKind { LeftOut, Check, OnDevice }
