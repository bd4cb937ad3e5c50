/*
 * Adds an allow rule for a Windows account to the ACL of an existing directory or file. The rule
 * is inherited by child folders and files. A path that does not exist is skipped silently.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public static class SecurityIdentifierExtensions
{
    public static void SetFileSystemPermission(this SecurityIdentifier user, string path, FileSystemRights rights)
    {
        // Check if file/directory exists
        if (!Directory.Exists(path) && !File.Exists(path))
            return;

        // The path goes through DirectoryInfo whether it names a directory or a file.
        var dirInfo = new DirectoryInfo(path);
        var security = dirInfo.GetAccessControl();

        // Add access rule
        security.AddAccessRule(new FileSystemAccessRule(
            user,
            rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));

        // Passing false keeps inheritance from the parent enabled, so existing inherited rules
        // continue to apply alongside the new rule.
        security.SetAccessRuleProtection(false, true);

        // Apply the ACL changes
        dirInfo.SetAccessControl(security);
    }
}
