/*
 * Declares the three kinds of dialog: information, warning and error.
 */
namespace Dreamland.Launcher;

public enum DialogKind { Info, Warning, Error }
