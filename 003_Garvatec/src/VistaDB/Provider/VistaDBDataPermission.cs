/*
 * Code-access permission for this provider that starts out granting nothing, because it passes
 * PermissionState.None to the DBDataPermission base.
 */
using System.Data.Common;
using System.Security.Permissions;

namespace VistaDB.Provider
{
	internal sealed class VistaDBDataPermission : DBDataPermission
	{
		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBDataPermission()
			: base(PermissionState.None)
		{
		}
	}
}
