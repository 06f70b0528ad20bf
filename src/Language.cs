/*
 * Lists three languages; their underlying values follow declaration order, so Portuguese is 0.
 */
namespace Dreamland.Launcher;

public enum Language
{
    Portuguese,
    English,
    Spanish
}
