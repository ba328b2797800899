/*
 * Two fixed lists: what a support report is about, and which route it takes.
 */
namespace GalnoRel.Core.Support;

public enum SupportReportKind { Bug, Feature, Question, Other }

public enum SupportRoute { None, Service, Smtp }
