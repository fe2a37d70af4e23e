/*
 * Where a startup entry lives: one of three Run key kinds or one of two startup folders.
 */
namespace BradaRo.Services;

internal enum StartupKind
{
    RunHkcu = 0,
    RunHklm = 1,
    RunHklmWow = 2,
    StartupFolderUser = 3,
    StartupFolderCommon = 4
}
