/*
 * Decides whether the current Windows user is barred from changing a directory by reading its
 * access control list. Only deny rules count: the directory is reported read-only once a deny rule
 * aimed at the user or one of the user's groups covers a write, delete, permission or ownership
 * right.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace ProjectDBFAddIn
{
	public static class DirectorySecurityAnalizer
	{
		/// <summary>
		/// Returns false when no such deny rule exists, including an empty rule list; allow rules
		/// are never examined.
		/// </summary>
		public static bool IsReadOnly(WindowsIdentity currentIdentity, string directoryName)
		{
            // A missing directory is logged and then raised as DirectoryNotFoundException instead
            // of being answered with a bool.
            if (!Directory.Exists(directoryName))
            {   
                string errMessage = String.Format("Directory {0} does not exist", directoryName);
                LogMessenger.SourceCodeRefMessage(errMessage);
                throw new DirectoryNotFoundException(errMessage);
            }

            DirectorySecurity dirSecurity = Directory.GetAccessControl(directoryName);
			// Explicit and inherited rules are both returned, with identities as SIDs so they
			// compare directly with the identity's User and Groups.
			AuthorizationRuleCollection security = dirSecurity.GetAccessRules(
                true, true, typeof(SecurityIdentifier));

			foreach (FileSystemAccessRule accessRule in security)
			{
				// A rule applies if its SID is the user's own or any group in the user's token.
				if (currentIdentity.Groups.Contains(accessRule.IdentityReference) || 
                    currentIdentity.User.Equals(accessRule.IdentityReference))
					if (accessRule.AccessControlType == AccessControlType.Deny) {
                        // Each test requires every bit of the named right to be set, so a deny
                        // rule for FullControl matches the first test and returns true.
                        if ((accessRule.FileSystemRights & FileSystemRights.WriteData) 
                            == FileSystemRights.WriteData
                         || (accessRule.FileSystemRights & FileSystemRights.WriteData) 
                            == FileSystemRights.WriteData
                         || (accessRule.FileSystemRights & FileSystemRights.AppendData) 
                            == FileSystemRights.AppendData
                         || (accessRule.FileSystemRights & FileSystemRights.AppendData) 
                            == FileSystemRights.AppendData
                         || (accessRule.FileSystemRights & FileSystemRights.WriteAttributes) 
                            == FileSystemRights.WriteAttributes
                         || (accessRule.FileSystemRights & FileSystemRights.WriteExtendedAttributes) 
                            == FileSystemRights.WriteExtendedAttributes
                         || (accessRule.FileSystemRights & FileSystemRights.DeleteSubdirectoriesAndFiles) 
                            == FileSystemRights.DeleteSubdirectoriesAndFiles
                         || (accessRule.FileSystemRights & FileSystemRights.Delete) 
                            == FileSystemRights.Delete
                         || (accessRule.FileSystemRights & FileSystemRights.ChangePermissions) 
                            == FileSystemRights.ChangePermissions
                         || (accessRule.FileSystemRights & FileSystemRights.TakeOwnership) 
                            == FileSystemRights.TakeOwnership)
                            return true;
                    }
			}

			return false;
		}
    }
}
