/*
 * Checks whether a set of COM components, files and registry entries is present, in three
 * independent ways: resolving COM ProgIDs, testing fixed file paths, and looking up class and
 * type-library keys under HKEY_CLASSES_ROOT. The queries share no state, so callers may run them
 * in any order and combine the results themselves. Each check only tests presence and never loads
 * or instantiates anything.
 */
namespace LormeDor.iiko.Front.Biometric.Helpers
{
	using Microsoft.Win32;

	using System;
	using System.Collections.Generic;
	using System.IO;

	internal class ComProcessor
	{
		private readonly List<string> _x64dlls = new() { "commpro.dll", "comms.dll", "plcommpro.dll", "plcomms.dll", "plrscagent.dll", "plrscomm.dll", "pltcpcomm.dll", "plusbcomm.dll", "rscagent.dll", "rscomm.dll", "tcpcomm.dll", "usbcomm.dll", "usbstd.dll", "zkemkeeper.dll", "zkemsdk.dll" };
		private readonly string _sysWow64Path = @"C:\Windows\SysWOW64";
		private readonly string _x64Com = "zkemkeeper.dll";

		public ComProcessor()
		{
		}

		/// <summary>
		/// Resolves four ProgIDs in a fixed order and returns true only when all of them resolve.
		/// The first null result ends the check, so if the third is missing, the first two are
		/// logged and the fourth is never tried.
		/// </summary>
		public bool IsComObjectsExist
		{
			get
			{
				Type comType;

				comType = Type.GetTypeFromProgID("zkemkeeper.ZKEM");
				if (comType == null)
				{
					return false;
				}
				else
				{
					Resto.Front.Api.PluginContext.Log.Info($"zkemkeeper.ZKEM exist!");
				}

				comType = Type.GetTypeFromProgID("zkemkeeper.ZKEM.1");
				if (comType == null)
				{
					return false;
				}
				else
				{
					Resto.Front.Api.PluginContext.Log.Info($"zkemkeeper.ZKEM.1 exist!");
				}

				comType = Type.GetTypeFromProgID("ZKFPEngXControl.ZKFPEngX");
				if (comType == null)
				{
					return false;
				}
				else
				{
					Resto.Front.Api.PluginContext.Log.Info($"ZKFPEngXControl.ZKFPEngX exist!");
				}

				comType = Type.GetTypeFromProgID("zkonline.AFXOnlineMain");
				if (comType == null)
				{
					return false;
				}
				else
				{
					Resto.Front.Api.PluginContext.Log.Info($"zkonline.AFXOnlineMain exist!");
					// Only the last ProgID's success path returns true; the earlier else branches
					// just log and fall through.
					return true;
				}
			}
		}

		/// <summary>
		/// Requires all 21 paths to exist, and the &amp;&amp; chain stops at the first missing
		/// file. In a 32-bit process on 64-bit Windows, WOW64 file redirection makes the System32
		/// paths resolve inside SysWOW64.
		/// </summary>
		public bool IsZKObjects()
		{
			if (File.Exists(@"C:\Windows\System32\libcorrect.dll") &&
				File.Exists(@"C:\Windows\System32\libsilkid.dll") &&
				File.Exists(@"C:\Windows\System32\libzkfp.dll") &&
				File.Exists(@"C:\Windows\System32\libzkfpcsharp.dll") &&
				File.Exists(@"C:\Windows\System32\ZKFPCap.dll") &&
				File.Exists(@"C:\Windows\System32\fppswsk.dll") &&
				File.Exists(@"C:\Windows\System32\zkfinger10.dll") &&
				File.Exists(@"C:\Windows\System32\fpslib.dll") &&
				File.Exists(@"C:\Windows\System32\zkfpslibLow.dll") &&
				File.Exists(@"C:\Windows\System32\ZKFPSensors\libsilkidcap.dll") &&
				File.Exists(@"C:\Windows\System32\ZKFPSensors\libzklibcap.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\ZKFPSensors\libsilkidcap.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\ZKFPSensors\libzklibcap.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\biokey.ocx") &&
			    File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\libcorrect.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\libsilkid.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\mi.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\USB.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\usb_dll.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\wd_utils.dll") &&
				File.Exists(@"C:\Program Files (x86)\FPSensor\Biokey\ZKFPCap.dll")
				)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Each method opens HKEY_CLASSES_ROOT in the default view and tries a subkey for a fixed GUID.
	/// It reports only whether the subkey opened and never reads its values.
	/// </summary>
	internal class Dll
	{
		/// <summary>
		/// Проверка: существует ли в реестре CLSID объекта zkemkeeper.ZKEM
		/// </summary>
		public bool CheckZKOnline()
		{
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
			{
				string clsid = "{A318A9AC-E75F-424C-9364-6B40A848FC6B}";
				// Wow6432Node holds 32-bit class registrations on 64-bit Windows; when it is
				// absent, the plain CLSID path covers 32-bit Windows or a native registration.
				RegistryKey rk = root.OpenSubKey(@"Wow6432Node\CLSID\" + clsid);
				rk ??= root.OpenSubKey(@"CLSID\" + clsid);
				if (rk != null)
				{
					// The subkey is disposed here because only root is covered by using. On the
					// false path rk is null and needs no disposal.
					rk.Dispose();
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Проверка: существует ли в реестре TypeLib объекта zkonline.AFXOnlineMain(.ocx)
		/// </summary>
		public bool CheckZKOnline_ocx()
		{
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
			{
				string clsid = "{02060A64-B3DC-43C3-A85B-5F5BABAB57BC}";
				// Type libraries are looked up only under TypeLib, with no Wow6432Node fallback,
				// unlike the CLSID checks.
				RegistryKey rk = root.OpenSubKey(@"TypeLib\" + clsid);
				if (rk != null)
				{
					rk.Dispose();
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Проверка: существует ли в реестре TypeLib объекта zkonline.AFXOnlineMain(.key)
		/// </summary>
		public bool CheckZKOnline_key()
		{
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
			{
				string clsid = "{D95CB779-00CB-4B49-97B9-9F0B61CAB3C1}";
				RegistryKey rk = root.OpenSubKey(@"TypeLib\" + clsid);
				if (rk != null)
				{
					rk.Dispose();
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Проверка: существует ли в реестре CLSID объекта ZKFPEngXControl.ZKFPEngX
		/// </summary>
		public bool CheckZKFPEngX_Control()
		{
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
			{
				string clsid = "{CA69969C-2F27-41D3-954D-A48B941C3BA7}";
				RegistryKey rk = root.OpenSubKey(@"Wow6432Node\CLSID\" + clsid);
				rk ??= root.OpenSubKey(@"CLSID\" + clsid);
				if (rk != null)
				{
					rk.Dispose();
					return true;
				}
				return false;
			}
		}
	}
}
