using System;
using System.Data.Common;
using System.Security.Permissions;
using System.Security;
using System.Security.Cryptography;

namespace MySql.Data.MySqlClient
{
	/// <summary>
	/// Provides methods used to help verify that the caller has sufficient permission to access a
	/// resource, and new methods to request and deny permission.
	/// </summary>
	/// <exclude/>
	public sealed class MySqlSecurityPermission : MarshalByRefObject
	{
		/// <summary>
		/// Private so the class is only used through its static method.
		/// </summary>
		private MySqlSecurityPermission() 
		{
		}

		/// <summary>
		/// Creates a permission set containing a <see cref="MySqlClientPermission"/>.
		/// </summary>
		/// <param name="includeReflectionPermission"><b>true</b> to include a <see cref="ReflectionPermission"/>; otherwise, <b>false</b>.</param>
		public static PermissionSet CreatePermissionSet( bool includeReflectionPermission)
		{
			PermissionSet permissionSet;
			// With the flag false the returned set holds only the client permission.
			permissionSet = new PermissionSet(PermissionState.None);
			permissionSet.AddPermission(new MySqlClientPermission(PermissionState.Unrestricted));

			if (includeReflectionPermission)
			{
				ReflectionPermission reflectionPermission;
				reflectionPermission = new ReflectionPermission(PermissionState.None);
				// Only member access, covering non-public members; no other reflection flags.
				reflectionPermission.Flags = ReflectionPermissionFlag.MemberAccess;
				permissionSet.AddPermission(reflectionPermission);
			}
			return permissionSet;
		}
	}
}
