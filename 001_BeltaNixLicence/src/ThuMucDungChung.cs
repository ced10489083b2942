using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace BeltaNix.Licence;

/// <summary>
/// Làm cho thư mục dữ liệu dùng chung <b>ghi được từ người dùng thường</b>, không
/// chỉ từ tiến trình được nâng quyền.
/// </summary>
/// <remarks>
/// Tiến trình thường và tiến trình nâng quyền phải đọc/ghi đúng một thư mục, nên
/// thư mục được cấp cho nhóm <b>Users</b> một ACE <c>Allow</c> kế thừa xuống thư mục
/// con và file.
/// </remarks>
public static class ThuMucDungChung
{
    /// <summary>Quyền cấp cho nhóm Users — không gồm ChangePermissions và TakeOwnership.</summary>
    [SupportedOSPlatform("windows")]
    internal const FileSystemRights QuyenCan =
        FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

    /// <summary>Tạo thư mục nếu cần, rồi bảo đảm nhóm Users ghi được. <c>false</c> nếu không tạo được thư mục hoặc không sửa được ACL.</summary>
    public static bool DamBao(string thuMuc)
    {
        // The folder is created first. If creation fails, the ACL is not touched.
        try { Directory.CreateDirectory(thuMuc); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }

        // Outside Windows there is no ACL to change, so the result is success.
        if (!OperatingSystem.IsWindows()) return true;

        try
        {
            var info = new DirectoryInfo(thuMuc);
            var acl = info.GetAccessControl(AccessControlSections.Access);
            // An existing matching rule is not added again. This avoids a write that needs rights
            // to change permissions.
            if (DaDungChung(acl))
                return true;
            // This is an Allow rule for Users, inherited by both subfolders and files. Files made
            // later by any account inherit it.
            acl.AddAccessRule(new FileSystemAccessRule(
                NhomUsers, QuyenCan,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Needs the right to change permissions on the folder. Without it, the method returns
            // false and the folder stays as it is.
            info.SetAccessControl(acl);
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>SID của nhóm Users cài sẵn.</summary>
    [SupportedOSPlatform("windows")]
    internal static SecurityIdentifier NhomUsers =>
        new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>Đã có ACE <c>Allow</c> cho nhóm <b>Users</b> với đủ quyền Modify, áp cho chính thư mục và kế thừa xuống thư mục con lẫn file.</summary>
    [SupportedOSPlatform("windows")]
    internal static bool DaDungChung(DirectorySecurity acl)
    {
        var nhom = NhomUsers;
        // Inherited rules are counted too, so a rule granted on a parent folder is enough.
        foreach (FileSystemAccessRule r in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (r.AccessControlType != AccessControlType.Allow)
                continue;
            if (!nhom.Equals(r.IdentityReference))
                continue;
            // All Modify bits are required. QuyenCan's flags together make up Modify, so a rule
            // added here passes this check.
            if ((r.FileSystemRights & FileSystemRights.Modify) != FileSystemRights.Modify)
                continue;
            // An inherit-only rule does not apply to the folder itself, so it does not count.
            if ((r.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                continue;
            if ((r.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
                    != (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
                continue;
            return true;
        }
        return false;
    }
}
