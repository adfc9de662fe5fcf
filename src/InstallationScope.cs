/*
 * Whether the application is installed for the current user only or for all users of the machine.
 */
namespace HexaguardPro.Setup;

public enum InstallationScope
{
    // First, so the default value is the per-user scope that needs no administrator rights.
    CurrentUser,
    AllUsers
}
