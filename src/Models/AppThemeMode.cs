/*
 * The window theme. MainWindow picks its brush colours from this value.
 */
namespace NorvoVo.Models;

public enum AppThemeMode
{
    Light,
    Dark
}
