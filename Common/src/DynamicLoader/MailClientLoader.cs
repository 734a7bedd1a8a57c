/*
 * Resolves a mail client module by name and creates a new instance of it for the given options.
 * GetModule derives the name from protocol and host through MailHelper. The nested DynamicLoader
 * subclass then loads modules from the mailclient subfolder, keyed by each module's ClientName.
 */
using System;
using System.Collections.Generic;
using Common.DynamicLoader;
using Common.DynamicLoader.Interface;
using Prisafen.CloudBackup.Common.MailBackup;

namespace Prisafen.CloudBackup.Common.DynamicLoader
{
	public class MailClientLoader
	{
		public static IMailClient[] Modules => _mailClientLoader.Interfaces;
		public static string[] Keys => _mailClientLoader.Keys;
		
		private static readonly MailClientLoaderSub _mailClientLoader = new MailClientLoaderSub();

		public static IMailClient GetModule(Dictionary<string, string> options)
		{
			var clientName = MailHelper.GetClientName(options);
			return _mailClientLoader.GetModule(clientName, options);
		}
		
		private class MailClientLoaderSub: DynamicLoader<IMailClient>
		{
			
			protected override string[] Subfolders { get { return new string[] { "mailclient" }; } }

			protected override string GetInterfaceKey(IMailClient item)
			{
				return item.ClientName;
			}
			
			public IMailClient GetModule(string clientName, Dictionary<string, string> options)
			{
				if(String.IsNullOrEmpty(clientName))
					throw new ArgumentNullException("clientName");

				LoadInterfaces();
				lock (m_lock)
				{
					if (m_interfaces.ContainsKey(clientName))
						return (IMailClient)Activator.CreateInstance(m_interfaces[clientName].GetType(), options);

					return null;
				}
			}
		}
	}
}
