/*
 * Names five update stages, numbered from Checking (0) to Done (4).
 */
namespace Dreamland.Launcher;

public enum UpdateStage
{
    Checking,
    Downloading,
    Verifying,
    Installing,
    Done
}
