/*
 * Builds and parses licence entry file names and manages flag and entry files in the lic, log and
 * props folders. A name joins key, sku, id, version and bundle with '~' in that order, dropping
 * empty trailing parts, and parse splits it back into a SkuKey. Each part is cleaned first: keys
 * allow only hex digits and dashes, ids only letters and digits, and versions only digits and
 * dots. File helpers catch their own exceptions and report them through onException, so callers
 * get an empty or false result instead. Other helpers read the driver version and licence-prompt
 * setting from an embedded config resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{	
		public static Action<string> onConsole;

		public static Action<string, Exception> onException;

		public static void ensureDirs()
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles ensureDirs()");
			try
			{
				// All three directories share one try, so a failure on one stops the rest from
				// being created.
				SOLNOTECFile.EnsureDirectory("lic");
				SOLNOTECFile.EnsureDirectory("log");
				SOLNOTECFile.EnsureDirectory("props");
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles ensureDirs()", ex);
			}
		}

		public static void clearFolder(string folder)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles clearFolder() " + folder);
			try
			{
				foreach (string name in SOLNOTECFile.List(folder, "*"))
				{
					// delete reports its own errors, so one file that cannot be deleted does not
					// stop the loop.
					delete(folder, name);
				}
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles clearFolder()", ex);
			}
		}

		public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
		{
			Action<string> action = onConsole;
			if (action != null) action(string.Concat(new string[]
			{
				"SOLNOTECLicenseFiles entryName() ",
				sku,
				" ",
				id,
				" ",
				version,
				" ",
				bundle
			}));
			return buildName(fileKey(key), sku, id, version, bundle);
		}

		private static string buildName(string key, string sku, string id, string version, string bundle)
		{
			Action<string> action = onConsole;
			if (action != null) action(string.Concat(new string[]
			{
				"SOLNOTECLicenseFiles buildName() ",
				sku,
				" ",
				id,
				" ",
				version,
				" ",
				bundle
			}));
			// The key~sku head is always present. For example, key 'AB12', sku 'X' and version
			// '1.2' give 'AB12~X~~1.2'; the empty id slot is kept so that parse finds the version
			// at index 3.
			string text = string.Format("{0}{1}{2}", key, '~', sku);
			string text2 = fileId(id);
			string text3 = fileVersion(version);
			// A bundle outside the known list is dropped. When one is kept, empty id and version
			// slots are still written, e.g. 'AB12~X~~~B'.
			string text4 = isBundle(bundle) ? bundle : string.Empty;
			if (text4 != string.Empty)
				return string.Format("{0}{1}{2}{1}{3}{1}{4}", new object[]
				{
					text,
					'~',
					text2,
					text3,
					text4
				});
			if (text3 != string.Empty)
				return string.Format("{0}{1}{2}{1}{3}", new object[]
				{
					text,
					'~',
					text2,
					text3
				});
			if (text2 != string.Empty)
				return string.Format("{0}{1}{2}", text, '~', text2);
			return text;
		}

		public static string fileVersion(string version)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles fileVersion()");
			string text = string.Empty;
			string text2 = (version ?? string.Empty).Trim();
			// Keeps digits and dots up to 16 characters, e.g. ' v1.2.3-beta ' gives '1.2.3'.
			for (int i = 0; i < text2.Length; i++)
			{
				char c = text2[i];
				if (text.Length == 16) break;
				if (c == '.' || (c >= '0' && c <= '9'))
					text += c.ToString();
			}
			return text;
		}

		public static string fileId(string id)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles fileId()");
			string text = string.Empty;
			string text2 = (id ?? string.Empty).Trim();
			// Keeps ASCII letters and digits up to 32 characters; other characters are skipped,
			// not replaced.
			for (int i = 0; i < text2.Length; i++)
			{
				char c = text2[i];
				if (text.Length == 32) break;
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
					text += c.ToString();
			}
			return text;
		}

		public static string fileKey(string key)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles fileKey()");
			// The key is upper-cased and must then be 1 to 64 hex digits or dashes: 'ab-12'
			// becomes 'AB-12', while 'xyz' or an empty key becomes INVALID.
			string text = (key ?? string.Empty).Trim().ToUpper();
			if (text == string.Empty) return "INVALID";
			if (text.Length > 64) return "INVALID";
			foreach (char c in text)
			{
				if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
					return "INVALID";
			}
			return text;
		}

		public static string freeName(string sku, string id = "", string version = "")
		{
			Action<string> action = onConsole;
			if (action != null) action(string.Concat(new string[]
			{
				"SOLNOTECLicenseFiles freeName() ",
				sku,
				" ",
				id,
				" ",
				version
			}));
			// Free entries use the literal key DEFAULT, which fileKey would turn into INVALID, so
			// buildName is called directly.
			return buildName("DEFAULT", sku, id, version, string.Empty);
		}

		public static bool isFree(SkuKey sk)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles isFree() " + sk.sku);
			// Matches names built by freeName, since parse keeps DEFAULT as the key.
			return sk.isEntry && string.Equals(sk.key, "DEFAULT", StringComparison.Ordinal);
		}

		public static string siteName(string key)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles siteName()");
			// A site entry is an ordinary entry with sku SLV and only the key and sku parts.
			return entryName("SLV", key, string.Empty, string.Empty, string.Empty);
		}

		public static bool isBundle(string bundle)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles isBundle() " + bundle);
			return !string.IsNullOrEmpty(bundle) && Array.IndexOf<string>(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
		}

		public static string bundleSku(string bundle)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles bundleSku() " + bundle);
			if (!isBundle(bundle)) return string.Empty;
			// For example, a listed bundle B gives BDL_B; bundleOfSku reverses this.
			return "BDL_" + bundle;
		}

		public static string bundleOfSku(string sku)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles bundleOfSku() " + sku);
			foreach (string text in SOLNOTECLicensePaths.cBundles)
			{
				if (string.Equals(sku, "BDL_" + text, StringComparison.Ordinal))
					return text;
			}
			return string.Empty;
		}

		public static string bundleName(string bundle, string key)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles bundleName() " + bundle);
			return entryName(bundleSku(bundle), key, string.Empty, string.Empty, string.Empty);
		}

		public static void writeFlag(string folder, string name)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles writeFlag() " + folder + " " + name);
			createFlag(folder, name);
		}

		private static void createFlag(string folder, string name)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles createFlag() " + folder + " " + name);
			try
			{
				// An existing flag is left untouched; a new one is written with empty content.
				if (SOLNOTECFile.Exists(folder, name)) return;
				SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles writeFlag()", ex);
			}
		}

		public static void delete(string folder, string name)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles delete() " + folder + " " + name);
			try
			{
				SOLNOTECFile.Delete(folder, name);
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles delete()", ex);
			}
		}

		public static SkuKey parse(string name)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles skuKey() " + name);
			// Two to five parts make an entry; anything else keeps the whole name as the sku with
			// isEntry false. A key of INVALID reads back as empty, so 'INVALID~X' gives sku X and
			// no key.
			string[] array = (name ?? string.Empty).Split(new char[] { '~' });
			bool flag = array.Length >= 2 && array.Length <= 5;
			return new SkuKey
			{
				sku = ((!flag) ? (name ?? string.Empty) : array[1]),
				key = ((flag && array[0] != "INVALID") ? array[0] : string.Empty),
				id = ((flag && array.Length >= 3) ? array[2] : string.Empty),
				version = ((flag && array.Length >= 4) ? array[3] : string.Empty),
				bundle = ((flag && array.Length == 5) ? array[4] : string.Empty),
				isEntry = flag
			};
		}

		public static List<SkuKey> list(string folder)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles list() " + folder);
			List<SkuKey> list = new List<SkuKey>();
			try
			{
				// If listing throws partway, the entries parsed so far are still returned.
				foreach (string name in SOLNOTECFile.List(folder, "*"))
				{
					list.Add(parse(name));
				}
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles list()", ex);
			}
			return list;
		}

		public static string driverVersion(Assembly assembly)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles driverVersion()");
			// Looks for four dotted numbers after 'OHAdapter: currently v' in the resource text;
			// returns empty when they are absent.
			Match match = Regex.Match(responseJson(assembly), "OHAdapter: currently v(\\d+\\.\\d+\\.\\d+\\.\\d+)");
			if (!match.Success) return string.Empty;
			return match.Groups[1].Value;
		}

		public static bool? licenseRequired(Assembly assembly)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles licenseRequired()");
			Match match = Regex.Match(responseJson(assembly), "\\\"needLicensePrompt\\\":\\s*(true|false)", RegexOptions.IgnoreCase);
			if (!match.Success) return null;
			// null means the setting was not found; the match ignores case.
			return new bool?(string.Equals(match.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase));
		}

		private static string responseJson(Assembly assembly)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles responseJson()");
			try
			{
				string str = assembly.GetName().Name + ".SIMPL.response.config.json";
				foreach (string text in assembly.GetManifestResourceNames())
				{
					// Takes the first resource whose name ends with the assembly name plus
					// '.SIMPL.response.config.json'; if none matches, the result is an empty
					// string.
					if (text.EndsWith(str, StringComparison.OrdinalIgnoreCase))
					{
						using (Stream manifestResourceStream = assembly.GetManifestResourceStream(text))
						{
							using (StreamReader streamReader = new StreamReader(manifestResourceStream))
							{
								return streamReader.ReadToEnd();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles responseJson()", ex);
			}
			return string.Empty;
		}


		public static bool isDevelopment()
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles isDevelopment()");
			try
			{
				// A file named _DEV_ in props marks development mode; errors read as false.
				return SOLNOTECFile.Exists("props", "_DEV_");
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles isDevelopment()", ex);
			}
			return false;
		}

		public static bool flagExists(string folder, string sku)
		{
			Action<string> action = onConsole;
			if (action != null) action("SOLNOTECLicenseFiles flagExists() " + folder + " " + sku);
			try
			{
				if (SOLNOTECFile.Exists(folder, sku))
					return true;
				// A DEBUG file in the same folder makes the flag count as present for every sku.
				if (SOLNOTECFile.Exists(folder, "DEBUG"))
					return true;
			}
			catch (Exception ex)
			{
				Action<string, Exception> action2 = onException;
				if (action2 != null) action2("SOLNOTECLicenseFiles flagExists()", ex);
			}
			return false;
		}
	}
}
