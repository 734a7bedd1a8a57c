using DeviceId;

namespace Prisafen.CloudBackup.Common.Utility
{
	/// <summary>
	/// Id instalacji: ten sam dla jednego użytkownika na jednej maszynie
	/// </summary>
	public static class InstallationIdGenerator
	{
		public static string Generate()
		{
			return new DeviceIdBuilder()
				.AddMachineName()
				.AddCurrentUserSID()
				.ToString();
		}
	}
}
