/*
 * Names four button styles, numbered 0 to 3 in declaration order.
 */
namespace Dreamland.Launcher;

public enum SkinButtonStyle
{
    Menu,
    Primary,
    Chrome,
    Invisible
}
