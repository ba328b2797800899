namespace GalnoRel.Core.Models;

/// <summary>How the booth sees a connected camera: as a video device, tethered, or a stand-in.</summary>
public enum CameraConnection { VideoDevice, Tethered, StandIn }
