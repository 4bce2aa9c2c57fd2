#pragma warning disable CA1416
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnolio.Platform;

/// <summary>Trusted ACLs: owner Administrators, full control only for SYSTEM and Administrators, read/run for Users where allowed.</summary>
public static class FileProtection
{
    private const InheritanceFlags Inherited = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    /// <summary>Refuses a path that any other account can change. inherit: the full-control entries must also reach new children.</summary>
    public static void Validate(string path, bool allowUsers, bool inherit, bool createMissing = false)
    {
        ServiceLayout.RejectReparsePoints(path);
        if (!Directory.Exists(path) && !File.Exists(path))
        {
            if (!createMissing) throw new IOException("보호된 설치·설정 경로가 없습니다. 설치·업데이트·복구를 실행해 주세요: " + path);
            CreateTrustedDirectory(path, allowUsers);
        }
        FileSystemSecurity security = Directory.Exists(path) ? new DirectoryInfo(path).GetAccessControl() : new FileInfo(path).GetAccessControl();
        // The owner must be SYSTEM or Administrators, because an owner can rewrite the DACL
        // whatever its entries say.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner)) throw Untrusted(path);
        bool system = false, administrators = false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny entries only take rights away, so they are skipped.
            if (rule.AccessControlType == AccessControlType.Deny) continue;
            var sid = (SecurityIdentifier)rule.IdentityReference;
            var rights = (int)rule.FileSystemRights;
            if (Trusted(sid))
            {
                // An entry counts only if it grants full control (either bit test), is not
                // inherit-only and, when inherit is asked, reaches both child folders and files.
                var complete = ((rights & (int)FileSystemRights.FullControl) == (int)FileSystemRights.FullControl || (rights & 0x10000000) != 0)
                    && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                    && (!inherit || (rule.InheritanceFlags & Inherited) == Inherited);
                system |= complete && sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
                administrators |= complete && sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
            }
            else if (!allowUsers || (rule.FileSystemRights & ~(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize)) != 0)
                throw Untrusted(path);
        }
        // SYSTEM and Administrators each need a complete entry; one of them is not enough.
        if (!system || !administrators) throw Untrusted(path);
    }

    /// <summary>
    /// Creates (or re-protects) a folder only SYSTEM and Administrators can change. recursive: a program tree that
    /// users may read and run, whose existing entries all take the folder's protection again.
    /// </summary>
    public static void CreateTrustedDirectory(string path, bool recursive)
    {
        ServiceLayout.RejectReparsePoints(path);
        var directory = new DirectoryInfo(path);
        var security = Protect(new DirectorySecurity(), recursive, Inherited);
        if (directory.Exists) directory.SetAccessControl(security);
        else directory.Create(security);
        // Checked again after the ACL change, since the path can change between the first check
        // and the change.
        ServiceLayout.RejectReparsePoints(path);
        if (!recursive) return;
        // AttributesToSkip = 0 also enumerates hidden and system entries, which the default
        // options skip.
        foreach (var entry in directory.EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        {
            // A link anywhere in the tree stops the walk, so no ACL is rewritten through it.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크·연결 지점이 포함된 경로는 사용할 수 없습니다: " + entry.FullName);
            FileSystemSecurity inherited = entry is DirectoryInfo ? new DirectorySecurity() : new FileSecurity();
            inherited.SetOwner(Sid(WellKnownSidType.BuiltinAdministratorsSid));
            // Each entry gets an empty explicit ACL with inheritance turned on, so its rights come
            // only from the folder's inheritable entries.
            inherited.SetAccessRuleProtection(false, false);
            if (entry is DirectoryInfo child) child.SetAccessControl((DirectorySecurity)inherited);
            else ((FileInfo)entry).SetAccessControl((FileSecurity)inherited);
        }
    }

    /// <summary>Gives one file its own protected ACL (users may read and run it when allowUsers).</summary>
    public static void ProtectFile(string path, bool allowUsers)
    {
        ServiceLayout.RejectReparsePoints(path);
        // InheritanceFlags.None, because a file has no children to pass entries to.
        new FileInfo(path).SetAccessControl(Protect(new FileSecurity(), allowUsers, InheritanceFlags.None));
    }

    /// <summary>Only SYSTEM may terminate or change the service process; others may only query and wait on it.</summary>
    public static void ProtectCurrentServiceProcess()
    {
        using var descriptor = new SecurityDescriptor("D:P(A;;GA;;;SY)(A;;0x101410;;;BA)(A;;0x101000;;;AU)");
        Native.Check(Native.SetKernelObjectSecurity(Native.GetCurrentProcess(), 0x00000004, descriptor.Pointer));
    }

    private static T Protect<T>(T security, bool allowUsers, InheritanceFlags inheritance) where T : FileSystemSecurity
    {
        security.SetOwner(Sid(WellKnownSidType.BuiltinAdministratorsSid));
        // Breaks inheritance from the parent and drops the inherited entries, so only the rules
        // added below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(Sid(sid), FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        if (allowUsers)
            security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid),
                FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize, inheritance, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// A null domain is enough for these built-in local SIDs.
    /// </summary>
    private static SecurityIdentifier Sid(WellKnownSidType type) => new(type, null);
    private static bool Trusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
    private static IOException Untrusted(string path) =>
        new("설치·설정 경로의 보호 권한이 올바르지 않습니다. 설치·업데이트·복구를 실행해 주세요: " + path);
}
