/*
 * Lists the four launcher actions, from creating a profile to running the booth.
 */
namespace GalnoRel.Core.Security;

public enum LauncherAction { CreateProfile, ManageProfile, OpenStudio, RunBooth }
