/*
 * Two icon kinds, Info and Warning, for choosing a displayed icon.
 */
namespace SharedGui;

public enum IconType
{
    Info,
    Warning,
}
