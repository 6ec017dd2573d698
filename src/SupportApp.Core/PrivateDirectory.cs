/*
 * Gives a folder to the built-in Administrators group and SYSTEM alone. A missing folder is
 * created with an Administrators owner and full-control entries for just those two. An existing
 * one is accepted only if one of them owns it and no other account is allowed to write, delete,
 * re-permission or take it.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace SupportApp.Core;

/// <summary>A folder that only Administrators and SYSTEM control.</summary>
public static class PrivateDirectory
{
    /// <summary>Creates the folder with an Administrators and SYSTEM only ACL, or checks that an existing one has it.</summary>
    /// <exception cref="IOException">The folder is a link, or someone else can change it.</exception>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void CreateOrValidate(string path)
    {
        PayloadStore.RejectReparsePoints(path);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        if (!Directory.Exists(path))
        {
            var security = new DirectorySecurity();
            // Blocks inherited entries and drops them, so the parent's permissions don't reach the
            // new folder.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            foreach (var sid in new[] { administrators, system })
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(path).Create(security);
            return;
        }
        // These rights let an account change or remove the folder; read rights held by other
        // accounts still pass.
        var control = FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        var existing = new DirectoryInfo(path).GetAccessControl();
        var owner = existing.GetOwner(typeof(SecurityIdentifier));
        if (owner != administrators && owner != system)
            throw new IOException("The protected folder has an unexpected owner: " + path);
        // Inherited and explicit rules are both checked, and Deny rules are ignored.
        foreach (FileSystemAccessRule rule in existing.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & control) != 0
                && rule.IdentityReference != administrators && rule.IdentityReference != system)
                throw new IOException("The protected folder can be changed by other users: " + path);
    }
}
