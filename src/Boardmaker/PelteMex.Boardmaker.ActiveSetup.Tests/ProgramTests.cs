/*
 * Runs the ActiveSetup assembly's entry point in-process with one argument, then checks the
 * current user's registry key and application data folder that the run leaves behind. The
 * constructor wipes both before each test, so every test starts from a clean state.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace PelteMex.Boardmaker.ActiveSetup.Tests
{
	public class ProgramTests
	{
		private const string ProductKey = @"Software\CyviDex\Boardmaker Studio Player";
		private readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"CyviDex\Boardmaker Studio Player");

		public ProgramTests()
		{
			// Passing false means a missing key raises no error, so setup also works on a clean
			// profile.
			Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
			if (Directory.Exists(dataFolder))
			{
				Directory.Delete(dataFolder, true);
			}
		}

		[Fact]
		public void OtherArgumentKeepsDataAndSixHistoryLines()
		{
			Directory.CreateDirectory(dataFolder);
			// Seven runs but six expected entries shows that the history keeps at most six lines.
			for (int i = 0; i < 7; i++)
			{
				Assert.Equal(0, Run("Other"));
			}
			RegistryKey installer = Registry.CurrentUser.OpenSubKey(ProductKey + @"\Installer");
			string[] history = (string[])installer.GetValue("ActiveSetupHistory");
			Assert.Equal(6, history.Length);
			Assert.EndsWith("ReplaceAllUserData=False", history[0]);
			Assert.Equal("Success", installer.GetValue("LastResult"));
			Assert.NotNull(installer.OpenSubKey("UserFiles"));
			Assert.True(Directory.Exists(dataFolder));
		}

		[Fact]
		public void ReplaceUserDataDeletesReadOnlyFilesAndToleratesMissingFolder()
		{
			string file = Path.Combine(Directory.CreateDirectory(Path.Combine(dataFolder, "Sub")).FullName, "file.txt");
			File.WriteAllText(file, "data");
			// The read-only attribute requires the run to remove a file that a plain delete may
			// refuse.
			File.SetAttributes(file, FileAttributes.ReadOnly);
			Assert.Equal(0, Run("replaceuserdata"));
			Assert.False(Directory.Exists(dataFolder));
			string[] history = (string[])Registry.CurrentUser.OpenSubKey(ProductKey + @"\Installer").GetValue("ActiveSetupHistory");
			Assert.EndsWith("ReplaceAllUserData=True", history[0]);
			// With the key deleted and the data folder already gone, the second run must still
			// report Success.
			Registry.CurrentUser.DeleteSubKeyTree(ProductKey);
			Assert.Equal(0, Run("replaceuserdata"));
			Assert.Equal("Success", Registry.CurrentUser.OpenSubKey(ProductKey + @"\Installer").GetValue("LastResult"));
		}

		private static int Run(string argument)
		{
			MethodInfo main = Assembly.Load("PelteMex.Boardmaker.ActiveSetup").EntryPoint;
			// The string array is wrapped in an object array so it becomes Main's single
			// parameter; the cast expects Main to return int.
			return (int)main.Invoke(null, new object[] { new[] { argument } });
		}
	}
}
