using System;
using System.Security.Principal;
using DeviceId;
using Common;
using Common.Utility;

namespace Prisafen.CloudBackup.Common.Utility
{
	/// <summary>
	/// Rozszerzenia dla DeviceIdBuilder
	/// </summary>
	public static class DeviceIdBuilderCustomExtensions
	{
		/// <summary>
		/// Dodanie do Id urządzenia SID aktywnego użytkownika
		/// </summary>
		public static DeviceIdBuilder AddCurrentUserSID(this DeviceIdBuilder builder)
		{
			// The user name is the fallback value. On client Windows it is replaced by the account
			// SID, which is null when the identity has no user SID.
			var sid = Environment.UserName;
			
			if(Platform.IsClientWindows)
				sid = WindowsIdentity.GetCurrent().User?.Value;
			
			return 
				builder.AddComponent("CurrentUserSID", 
			                         new DeviceId.Components.DeviceIdComponent(sid));
		}
	}
}
