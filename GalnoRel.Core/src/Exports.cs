/*
 * Names nine kinds of export and two ways of laying exports out: by type or by session.
 */
namespace GalnoRel.Core;

public enum ExportKind
{
    Strip, Photo, AiPhoto, StripBeforeAi, Animation, Video, VideoCover, SessionVideo, Audio
}

public enum ExportLayout { ByType, BySession }
