/*
 * Records a setup run for the current user in the registry and can wipe that user's
 * application-data folder. Main creates the installer registry keys and prepends a history entry
 * holding the assembly version, the current time and the replace flag. It then trims that history
 * and deletes the folder only when the replace flag is set. Last, it writes "Success" as
 * LastResult and exits. RecursiveDelete is the fallback for when a single recursive delete throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace PelteMex.Boardmaker.ActiveSetup
{
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			string productName = "Boardmaker Studio Player";
			RegistryKey installerKey = Registry.CurrentUser.CreateSubKey(@"Software\CyviDex\" + productName + @"\Installer");
			RegistryKey userFilesKey = Registry.CurrentUser.CreateSubKey(@"Software\CyviDex\" + productName + @"\Installer\UserFiles");

			// Check if user data should be replaced
			bool replaceAllUserData = false;
			// Only the first argument is checked, ignoring case; a missing or different argument
			// leaves user data in place.
			if (args.Length >= 1 && string.Equals(args[0], "ReplaceUserData", StringComparison.OrdinalIgnoreCase))
			{
				replaceAllUserData = true;
			}

			// Append new history to setup history
			string[] history = (string[])installerKey.GetValue("ActiveSetupHistory", new string[0], RegistryValueOptions.None);
			List<string> historyList = new List<string>(history);
			// The newest entry goes first, so trimming from index 6 keeps the six most recent;
			// with seven entries, the oldest is dropped.
			historyList.Insert(0, Assembly.GetExecutingAssembly().GetName().Version.ToString() + " @ " + DateTime.Now + " ReplaceAllUserData=" + replaceAllUserData);
			if (historyList.Count > 6)
			{
				historyList.RemoveRange(6, historyList.Count - 6);
			}
			installerKey.SetValue("ActiveSetupHistory", historyList.ToArray(), RegistryValueKind.MultiString);

			// Delete user directory if needed
			DirectoryInfo userFilesDirectory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"CyviDex\" + productName));
			if (replaceAllUserData)
			{
				try
				{
					userFilesDirectory.Delete(true);
				}
				catch
				{
					// DirectoryInfo.Delete(true) throws an exception if anything is read-only, so try a recursive delete
					RecursiveDelete(userFilesDirectory);
				}
				userFilesDirectory.Refresh();
			}

			// Make sure last result is success
			installerKey.SetValue("LastResult", "Success", RegistryValueKind.String);

			// Returns 0 on every path that reaches here, whether or not the delete removed
			// everything.
			return 0;
		}

		private static void RecursiveDelete(DirectoryInfo folder)
		{
			if (!folder.Exists)
			{
				return;
			}
			foreach (var file in folder.GetFiles())
			{
				if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					// Clearing read-only lets the delete succeed, and a failure is swallowed so
					// the remaining files are still tried.
					file.Attributes &= ~FileAttributes.ReadOnly;
				}
				try
				{
					file.Delete();
				}
				catch
				{
				}
			}
			foreach (var subFolder in folder.GetDirectories())
			{
				// Subfolders are emptied first, so their read-only files lose that flag before the
				// parent delete.
				RecursiveDelete(subFolder);
			}
			try
			{
				// Anything still locked makes this throw, and the error is ignored, leaving part
				// of the folder behind.
				folder.Delete(true);
			}
			catch
			{
			}
		}

	}
}
