/*
 * Two severity scales; Warning and Serious have different underlying numbers in each, since only
 * PreflightSeverity starts with Note.
 */
namespace GalnoRel.Core;

public enum PreflightSeverity { Note, Warning, Serious }

public enum StudioIssueLevel { Warning, Serious }
