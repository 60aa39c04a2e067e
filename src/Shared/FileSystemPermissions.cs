/*
 * Limits a file or folder to two permission levels, one for the owner side and one for everyone
 * else. On Windows, Secure drops inherited and explicit rules and grants rights through Allow to
 * LocalSystem, Administrators and Users, and folder rules pass down to their children. Elsewhere
 * it builds a Unix mode through Mode for user, group and other and applies it in one call.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galdezo.Agent.Shared
{
	public enum FileSystemPermissions
	{
		None,
		Read,
		FullControl
	}

	public static class FileSystemExtensions
	{
		/// <summary>
		/// Limits a file or folder to the given permissions: the first for its owner (the agent's
		/// account, and the administrators on Windows), the second for everyone else. Windows sets
		/// the ACL, other systems the file mode.
		/// </summary>
		public static void Secure(this FileSystemInfo info, FileSystemPermissions owner, FileSystemPermissions others)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				FileSystemSecurity security = info is DirectoryInfo directory ? directory.GetAccessControl() : (FileSystemSecurity)((FileInfo)info).GetAccessControl();
				// Protecting the ACL without keeping inherited rules means only the rules added
				// below apply.
				security.SetAccessRuleProtection(true, false);
				// The remaining rules are removed one by one, so the result does not depend on the
				// earlier ACL.
				foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
					security.RemoveAccessRuleSpecific(rule);
				InheritanceFlags inheritance = info is DirectoryInfo ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
				Allow(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), owner, inheritance);
				Allow(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), owner, inheritance);
				// Users get the others level, and None adds no rule for them.
				Allow(security, new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), others, inheritance);
				if (info is DirectoryInfo folder)
					folder.SetAccessControl((DirectorySecurity)security);
				else
					((FileInfo)info).SetAccessControl((System.Security.AccessControl.FileSecurity)security);
				return;
			}

			bool folderMode = info is DirectoryInfo;
			// For example, owner FullControl and others Read give 0755 on a folder and 0644 on a
			// file.
			File.SetUnixFileMode(info.FullName, Mode(owner, folderMode, UnixFileMode.UserRead, UnixFileMode.UserWrite, UnixFileMode.UserExecute)
				| Mode(others, folderMode, UnixFileMode.GroupRead, UnixFileMode.GroupWrite, UnixFileMode.GroupExecute)
				| Mode(others, folderMode, UnixFileMode.OtherRead, UnixFileMode.OtherWrite, UnixFileMode.OtherExecute));
		}

		private static void Allow(FileSystemSecurity security, SecurityIdentifier identity, FileSystemPermissions permissions, InheritanceFlags inheritance)
		{
			if (permissions != FileSystemPermissions.None)
				security.AddAccessRule(new FileSystemAccessRule(identity, permissions == FileSystemPermissions.FullControl ? FileSystemRights.FullControl : FileSystemRights.ReadAndExecute, inheritance, PropagationFlags.None, AccessControlType.Allow));
		}

		/// <summary>Read gives read (and, for a folder, entry); full control gives write and entry too.</summary>
		private static UnixFileMode Mode(FileSystemPermissions permissions, bool folder, UnixFileMode read, UnixFileMode write, UnixFileMode execute)
		{
			switch (permissions)
			{
				// Execute is added only for folders, where it allows entering them, so files never
				// get it.
				case FileSystemPermissions.FullControl: return read | write | (folder ? execute : 0);
				case FileSystemPermissions.Read: return read | (folder ? execute : 0);
				default: return 0;
			}
		}
	}
}
