/*
 * An Avalonia value converter: the bound value chooses between the mail and cloud resource
 * strings, and the converter parameter chooses which text.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Prisafen.CloudBackup.TrayIcon.Properties;

namespace Prisafen.CloudBackup.TrayIcon.Notifications
{
	/// <summary>
	/// Gives the mail or the cloud edition's string for the parameter: app_name, data_not_protected
	/// or renew_licence.
	/// </summary>
	public class MailBackupConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a boxed true picks the mail text; false, null or a value of another type picks
			// the cloud text.
			var mail = value is true;
			switch (parameter as string)
			{
			case "app_name":
				return mail ? Resources.App_name_mail : Resources.App_name_cloud;
			case "data_not_protected":
				return mail ? Resources.Data_not_protected_mail : Resources.Data_not_protected_cloud;
			case "renew_licence":
				return mail ? Resources.Renew_licence_mail : Resources.Renew_licence_cloud;
			default:
				// An unknown or missing parameter gives null.
				return null;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
