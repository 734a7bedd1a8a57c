/*
 * Changes the passphrase of the application and of its backups by storing the new encrypted
 * passphrase and queuing one ChangedPassword task per backup. A "ChangingPassword" metadata value
 * of "True" marks a backup as still in the process. ChangePassword refuses to start while any
 * backup carries it, and RetryChangePassword re-queues only the flagged backups, using the kept
 * previous passphrase. When the work thread's current task belongs to a listed backup,
 * ChangePasswords flags all of the listed backups and throws instead of queuing. TryChangePassword
 * requires a valid token once a passphrase exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Prisafen.CloudBackup.Common.Activation;
using Common.Server;
using Prisafen.CloudBackup.Common.Encryption;
using Server;

namespace Prisafen.CloudBackup.Server.Services
{
	public class ChangePasswordService : BaseService,IChangePasswordService 
	{
		public const string CHANGING_PASSWORD_METADATA_KEY = "ChangingPassword";
		/// <summary>
		/// Encrypts and decrypts passphrases with the application's PasswordSalt.
		/// </summary>
		private CloudBackupEncryption _enc = new CloudBackupEncryption();

		#region Public methods


		public bool IsChangePasswordProcessOnGoing()
		{
			// Only the exact string bool.TrueString ("True") counts; backups with null metadata or
			// any other value are treated as not changing.
			return Program.DataConnection.Backups.Any(x => x.Metadata != null &&
			                                               x.Metadata.ContainsKey(CHANGING_PASSWORD_METADATA_KEY) &&
			                                               x.Metadata[CHANGING_PASSWORD_METADATA_KEY] == bool.TrueString);
		}

		public void ChangePasswords(IBackup[] backups, string oldPassPhrase, string newPassPhrase, string newSaltedPassPhrase)
		{
			// If the running task belongs to any backup in the list, no backup is queued: they are
			// all marked as changing, so RetryChangePassword queues them later, and the call fails.
			if (Program.WorkThread.Active)
			{
				try
				{
					foreach (var backup in backups)
					{
						// Null when no task is running, and Equals(null) is then false, so no
						// backup matches.
						var runner = Program.WorkThread.CurrentTask?.Backup;
						if (backup.Equals(runner))
						{
							//dont change the bseckup that would be backuped in active backup court
							foreach (var listed in backups)
							{
								var pending = Program.DataConnection.GetBackup(listed.ID);
								pending.Metadata[CHANGING_PASSWORD_METADATA_KEY] = bool.TrueString;
								Program.DataConnection.SetMetadata(pending.Metadata, long.Parse(pending.ID));
							}
							throw new InvalidOperationException("A backup is running: retry the change password process when it ends.");
						}
					}
				}
				catch (Exception ex)
				{
					// Every exception, the one above included, is rethrown as a plain Exception
					// with the same message, so callers see no InvalidOperationException type.
					throw new Exception(ex.Message);
				}
			}
			
			RunChangePasswordsTasks(backups,oldPassPhrase,newPassPhrase,newSaltedPassPhrase);
		}
		
		public void ChangePassword(string passPhrase)
		{
			if (IsChangePasswordProcessOnGoing())
			{
				throw new InvalidOperationException("Change password process is in progress.");
			}

			var salt = Program.DataConnection.ApplicationSettings.PasswordSalt;
			var old = Program.DataConnection.ApplicationSettings.Passphrase;
			string decryptedOldPassphrase = null;
			if (!string.IsNullOrWhiteSpace(old))
			{
				// The old plaintext passphrase is kept in PreviousPassphrase so that
				// RetryChangePassword can pass it later; with no stored passphrase it stays null
				// and PreviousPassphrase is left as it was.
				decryptedOldPassphrase = _enc.Decrypt(old,salt);
				ProgramExtender.ExtraServerSettings.PreviousPassphrase = decryptedOldPassphrase;
			}

			var salted = _enc.Encrypt(passPhrase, salt);
			var begin = DateTime.Now;
			// The new passphrase is stored before ChangePasswords runs, so if that call throws,
			// the setting already holds the new value and the flagged backups are finished through
			// RetryChangePassword.
			Program.DataConnection.ApplicationSettings.Passphrase = salted;
			// Success is reported only once the tasks are queued.
			var backups = Program.DataConnection.Backups;
			ChangePasswords(backups, decryptedOldPassphrase, passPhrase,salted);
			Activator.NotifySuccess(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId, NotifyAction.ChangePassword,"",begin,DateTime.Now);
		}

		public void RetryChangePassword()
		{
			if (!IsChangePasswordProcessOnGoing())
			{
				throw new InvalidOperationException("Change password process already completed.");
			}
			var salt = Program.DataConnection.ApplicationSettings.PasswordSalt;
			// On retry, the old passphrase comes from PreviousPassphrase and the new plaintext is
			// recovered by decrypting the stored value.
			var old = ProgramExtender.ExtraServerSettings.PreviousPassphrase;
			var salted = Program.DataConnection.ApplicationSettings.Passphrase;
			var decrypted = _enc.Decrypt(salted, salt);

			var begin = DateTime.Now;
			var backups = Program.DataConnection.Backups
				.Where(x => x.Metadata != null && x.Metadata.ContainsKey(CHANGING_PASSWORD_METADATA_KEY) &&
				            x.Metadata[CHANGING_PASSWORD_METADATA_KEY] == bool.TrueString).ToArray();
			ChangePasswords(backups, old, decrypted, salted);
			Activator.NotifySuccess(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId, NotifyAction.ChangePassword,"",begin,DateTime.Now);
		}

		public void TryChangePassword(string token, string passPhrase)
		{
			// A token is needed only when a passphrase is already set; setting the first one
			// requires none.
			if (!string.IsNullOrWhiteSpace(Program.DataConnection.ApplicationSettings.Passphrase))
			{
				if (string.IsNullOrEmpty(token))
				{
					throw new Exception("Invalid token");
				}

				if (!Activator.ValidateToken(Program.DataConnection.ApplicationSettings.ServiceId,
					    Program.InstallationId, token, TokenContext.ChangePassword))
				{
					throw new Exception("Invalid token");
				}
			}

			ChangePassword(passPhrase);
		}
		
		#endregion

		#region Private methods

		/// <summary>
		/// Each existing backup is flagged before its task is queued. Its own "passphrase" setting,
		/// when present, becomes "old-salted-passphrase", and the last backup in the array gets
		/// "is-last".
		/// </summary>
		private void RunChangePasswordsTasks(IBackup[] backups, string oldPassPhrase, string newPassPhrase,string newSaltedPassPhrase)
		{
			var lastBackup = backups.LastOrDefault();
			foreach (var backup in backups)
			{
				var origBackup = Program.DataConnection.GetBackup(backup.ID);
				if (origBackup != null)
				{
					
					var options = new Dictionary<string, string>();
					options["old-passphrase"] = oldPassPhrase;
					options["new-passphrase"] =newPassPhrase;
					options["new-salted-passphrase"] = newSaltedPassPhrase;
					options["sid"] = Program.InstallationId;
					options["tid"] = Program.DataConnection.ApplicationSettings.ServiceId;

					origBackup.Metadata[CHANGING_PASSWORD_METADATA_KEY] = bool.TrueString;
					var setting = origBackup.Settings.FirstOrDefault(x => x.Name == "passphrase");
					if (setting != null)
					{
						options["old-salted-passphrase"] = setting.Value;
					}
					Program.DataConnection.SetMetadata(origBackup.Metadata,long.Parse(origBackup.ID));
					if (backup.Equals(lastBackup))
					{
						options["is-last"] = bool.TrueString;
					}

					var task = Runner.CreateTask(OperationType.ChangedPassword, origBackup, options);
					Program.WorkThread.AddTask(task);
					Program.StatusEventNotifyer.SignalNewEvent();
				}
			}
		}

		#endregion
	}
}
