/*
 * Handles per-user setup tasks: the autostart entry under the current user's Run key, keeping the
 * uninstall entry's version in line with the running build, and downloading and running the
 * capture driver installer. All registry access stays in the current user's hive. Most failures
 * are logged or ignored instead of being thrown.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace Companion
{
	internal static class AppSetup
	{
		private const string AppId = "{A0509A75-AF6C-4BAA-914C-EFC548A1501C}";
		private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
		private const string RunValueName = "PrivirexGG";

		private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AppId + "_is1";

		/// <summary>
		/// Matches the flag that the autostart entry adds to the command line.
		/// </summary>
		public const string TrayArgument = "--tray";

		public const string InstallNpcapArgument = "--install-npcap";

		/// <summary>
		/// Falls back to the executable in the base directory when the process path is not known.
		/// </summary>
		private static string Exe => Environment.ProcessPath
			?? Path.Combine(AppContext.BaseDirectory, "privirex.exe");
		/// <summary>Ключ автозапуска в пользовательском реестре.</summary>
		public static bool Autostart
		{
			get
			{
				try
				{
					using var key = Registry.CurrentUser.OpenSubKey(RunKey);
					var value = key?.GetValue(RunValueName) as string;
					// Autostart counts as on only when the stored command contains this
					// executable's path, ignoring case, so an entry that points at another
					// location reads as off.
					return value is not null && value.Contains(Exe, StringComparison.OrdinalIgnoreCase);
				}
				catch (Exception)
				{
					return false;
				}
			}
			set
			{
				try
				{
					using var key = Registry.CurrentUser.CreateSubKey(RunKey);
					// The path is quoted so that spaces in it survive; when disabling, a missing
					// value is not an error.
					if (value)
						key.SetValue(RunValueName, $"\"{Exe}\" {TrayArgument}");
					else
						key.DeleteValue(RunValueName, throwOnMissingValue: false);
				}
				catch (Exception ex)
				{
					Program.LogException(ex);
				}
			}
		}

		/// <summary>
		/// При обновлении инсталлятор заменяет файлы, но не трогает запись Apps&amp;Features.
		/// В ней остаётся старая <c>DisplayVersion</c>, её обновляем сами.
		/// </summary>
		public static void SyncDisplayVersion()
		{
			try
			{
				using var key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true);
				var dir = key?.GetValue("InstallLocation") as string;
				if (dir is null) return;

				// Full paths are compared without trailing backslashes and ignoring case, so only
				// the copy inside InstallLocation rewrites the entry.
				if (!string.Equals(Path.GetFullPath(dir).TrimEnd('\\'),
						Path.GetDirectoryName(Exe)?.TrimEnd('\\'),
						StringComparison.OrdinalIgnoreCase))
					return; // Запущена не установленная копия

				// Three-part version string; the value is written only when it differs from the
				// stored one.
				var current = Bootstrapper.Current.ToString(3);
				if (key.GetValue("DisplayVersion") as string != current)
					key.SetValue("DisplayVersion", current);
			}
			catch (Exception ex)
			{
				Program.LogException(ex);
			}
		}

		public static int DownloadNpcap()
		{
			// Returns 0 when the driver is already present; otherwise it tries to install it.
			if (NpcapSetup.IsNpcapInstalled()) return 0;

			try
			{
				using var http = SyncTransport.CreateClient(TimeSpan.FromMinutes(5));

				// Blocking waits keep the method synchronous; the downloaded installer is deleted
				// after it runs, and a failed delete is ignored.
				var file = NpcapSetup.DownloadInstallerAsync(http, null, default).GetAwaiter().GetResult();
				NpcapSetup.RunInstallerAsync(file, default).GetAwaiter().GetResult();
				try { File.Delete(file); } catch (Exception) { }
			}
			catch (Win32Exception)
			{
				// Отменил — значит, не хочет. Навязывать не станем, в другой раз.
			}
			catch (Exception ex)
			{
				Program.LogException(ex);
				MessageBox.Show(
					"Не получилось скачать Npcap. Компаньон предложит поставить его ещё раз при первом запуске.",
					"Компаньон Privirex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			// The check is repeated after any outcome, so a cancelled or failed install returns 1.
			return NpcapSetup.IsNpcapInstalled() ? 0 : 1;
		}
	}
}
