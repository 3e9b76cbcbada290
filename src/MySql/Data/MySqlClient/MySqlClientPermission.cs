using System.Data.Common;
using System.Security.Permissions;

namespace MySql.Data.MySqlClient
{
	/// <summary>
	/// The permission to reach a MySQL server through this client.
	/// </summary>
	public sealed class MySqlClientPermission : DBDataPermission
	{
		public MySqlClientPermission(PermissionState state) : base(state)
		{
		}
	}
}
