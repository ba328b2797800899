namespace GalnoRel.App.Editor;

/// <summary>Which knob a strip item is, for anchors, styling and rendering.</summary>
internal enum StripItemKind { Photo, Image, Text }
