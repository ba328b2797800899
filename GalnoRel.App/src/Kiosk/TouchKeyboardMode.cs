namespace GalnoRel.App.Kiosk;

/// <summary>Keyboard layout/behaviour mode.</summary>
public enum TouchKeyboardMode { Numeric, Email, Password, Text }
