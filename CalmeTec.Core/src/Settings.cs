/*
 * Keeps the application settings as a lazily loaded static Settings object. It is stored encrypted
 * under a CalmeTec folder in the roaming application data, next to a plain-text history file.
 * Loading falls back to built-in defaults when the file is missing or cannot be read, and saving
 * serializes to XML before encrypting. It also checks license codes with a web service, reading a
 * reply that starts with "1!" as success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace CalmeTec.Core
{
	public class SettingsUtil
	{
		static string _basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalmeTec");

		public static string SETTINGS_FILENAME;
		public static string HISTORY_FILENAME;
		public static string LICENSE_FILENAME;

		static Settings _settings = null;

		/// <summary>
		/// The first read loads from disk, and later reads return the same cached object until it
		/// is replaced.
		/// </summary>
		public static Settings Current
		{
			get
			{
				if (_settings == null)
				{
					_settings = ReadSettingsFromFile();
				}
				return _settings;
			}
			set
			{
				_settings = value;
			}
		}

		/// <summary>
		/// If the data folder cannot be created, the filename fields stay null and defaults are
		/// installed, so Current never tries to read the file.
		/// </summary>
		static SettingsUtil()
		{
			try
			{
				SETTINGS_FILENAME = GetFullPath("user.data");
				HISTORY_FILENAME = GetFullPath("history.data");
				LICENSE_FILENAME = GetFullPath("lic.data");
			}
			catch (UnauthorizedAccessException)
			{
				_settings = CreateDefault();
			}
		}

		/// <summary>
		/// Creates the data folder as a side effect.
		/// </summary>
		public static string GetFullPath(string filename)
		{
			if (!Directory.Exists(_basePath))
			{
				Directory.CreateDirectory(_basePath);
			}
			return Path.Combine(_basePath, filename);
		}

		public static bool SettingFileExist
		{
			get
			{
				return File.Exists(SETTINGS_FILENAME);
			}
		}

		public static List<string> ReadHistoryData()
		{
			if (!File.Exists(HISTORY_FILENAME)) return new List<string>();
			try
			{
				return new List<string>(File.ReadAllLines(HISTORY_FILENAME));
			}
			catch (Exception)
			{
				return new List<string>();
			}
		}

		/// <summary>
		/// Any failure while reading, decrypting or deserializing yields defaults rather than an
		/// exception.
		/// </summary>
		public static Settings ReadSettingsFromFile()
		{
			if (!File.Exists(SETTINGS_FILENAME))
			{
				return CreateDefault();
			}
			try
			{
				return ReadAndDecryptSettings();
			}
			catch (Exception)
			{
				return CreateDefault();
			}

		}

		/// <summary>
		/// In the tool parameter strings, {0} is the input path and {1} the output path, matching
		/// the string.Format calls in ImageOptimizer.
		/// </summary>
		private static Settings CreateDefault()
		{
			return new Settings()
			{
				StartOptimizationImmediately = true, 
				EnableGif = true, 
				EnableJpg = true, 
				EnablePng = true, 
				GifsicleParameters = "-O3 -b \"{1}\"", 
				JpegTranEnable = true, 
				JpegTranParameters = "-copy none -optimize -perfect \"{0}\" \"{1}\"", 
				OptiPngEnable = true, 
				OptiPngParameters = "-o7 -force \"{0}\" -out \"{1}\"", 
				DeflOptEnable = true, 
				DeflOptParameters = "\"{0}\""
			};
		}

		public static void SaveSettingsToFile()
		{
			SaveAndEncryptSettings();
		}

		/// <summary>
		/// The XML bytes are Base64-encoded, then encrypted by Security.EncryptString, and the
		/// result is written as text. ReadAndDecryptSettings undoes these steps in reverse order.
		/// ToArray still works after the MemoryStream is closed.
		/// </summary>
		private static void SaveAndEncryptSettings()
		{
			using (var ms = new MemoryStream())
			{
				var ser = new XmlSerializer(Current.GetType());
				ser.Serialize(ms, Current);
				ms.Flush();
				ms.Close();
				var bytes = ms.ToArray();
				File.WriteAllText(SETTINGS_FILENAME, Security.EncryptString(Convert.ToBase64String(bytes)));
			}
		}

		private static Settings ReadAndDecryptSettings()
		{
			var encryptedText = File.ReadAllText(SETTINGS_FILENAME);
			var base64Text = Security.DecryptString(encryptedText);
			using (var ms = new MemoryStream(Convert.FromBase64String(base64Text)))
			{
				var ser = new XmlSerializer(typeof(Settings));
				return (Settings)ser.Deserialize(ms);
			}
		}

		private static void SaveToFile(string fileName, object toSave)
		{
			using (var ms = new MemoryStream())
			{
				var ser = new XmlSerializer(toSave.GetType());
				ser.Serialize(ms, toSave);
				ms.Flush();
				ms.Close();
				var bytes = ms.ToArray();
				File.WriteAllBytes(fileName, bytes);
			}
		}

		private static T ReadFromFiles<T>(string path)
		{
			using (var fs = File.OpenRead(path))
			{
				var ser = new XmlSerializer(typeof(T));
				return (T)ser.Deserialize(fs);
			}
		}

		/// <summary>
		/// Moves newItem to the front without duplicates, then keeps up to five existing files,
		/// five existing folders and five entries starting with "http", grouped in that order.
		/// Entries in none of these groups are dropped, and an existing path can appear in only one
		/// group.
		/// </summary>
		public static void SaveHistoryData(string newItem)
		{
			var historyItems = ReadHistoryData();
			if (historyItems.Contains(newItem))
			{
				historyItems.Remove(newItem);
			}
			historyItems.Insert(0, newItem);
			var files = historyItems.Where(f => File.Exists(f)).Take(5);
			var dirs = historyItems.Where(fld => Directory.Exists(fld)).Take(5);
			var urls = historyItems.Where(u => u.StartsWith("http")).Take(5);
			historyItems = new List<string>();
			historyItems.AddRange(files);
			historyItems.AddRange(dirs);
			historyItems.AddRange(urls);
			File.WriteAllLines(HISTORY_FILENAME, historyItems.ToArray());
		}

		/// <summary>
		/// Posts the code and the machine name as form data. On success respText gets the reply
		/// without its "1!" prefix; otherwise it gets the full reply.
		/// </summary>
		public static bool ActivateLicense(string licCode, ref string respText)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			string postData = "key=" + System.Uri.EscapeDataString(licCode) + "&compName=" + System.Uri.EscapeDataString(Environment.MachineName);
			byte[] data = encoding.GetBytes(postData);
			System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://licensing.example/service/activate");

			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = data.Length;
			var stream = request.GetRequestStream();
			stream.Write(data, 0, data.Length);
			stream.Close();
			var response = request.GetResponse();
			var reader = new StreamReader(response.GetResponseStream());
			string rText = "";
			using(reader)
			{
				rText = reader.ReadToEnd();
			}
			if (rText.StartsWith("1!"))
			{
				respText = rText.Substring(2);
				return true;
			}
			else
			{
				respText = rText;
				return false;
			}
		}

		/// <summary>
		/// Any exception, such as a failed request, is treated as valid, with an empty message.
		/// </summary>
		public static bool VerifyLicense(string licCode, ref string msg)
		{
			try
			{
				System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://licensing.example/service/validate?key=" + System.Uri.EscapeDataString(licCode ?? ""));
				request.Method = "GET";
				var response = request.GetResponse();
				var reader = new StreamReader(response.GetResponseStream());
				string rText = "";
				using (reader)
				{
					rText = reader.ReadToEnd();
				}
				if (rText.StartsWith("1!"))
				{
					msg = "";
					return true;
				}
				else
				{
					msg = rText.Substring(2);
					return false;
				}
			}
			catch
			{
				msg = "";
				return true;
			}
		}
	}

	[Serializable]
	public class Settings
	{
		public string LicenseCode { get; set; }
		public bool EnablePng { get; set; }
		public bool EnableJpg { get; set; }
		public bool EnableGif { get; set; }
		public bool DeflOptEnable { get; set; }
		public string DeflOptParameters { get; set; }
		public bool OptiPngEnable { get; set; }
		public string OptiPngParameters { get; set; }
		public bool JpegTranEnable { get; set; }
		public string JpegTranParameters { get; set; }
		public string GifsicleParameters { get; set; }
		public string GlobalFolderIgnore { get; set; }
		public string GlobalIgnoreImage { get; set; }
		public bool StartOptimizationImmediately { get; set; }

		/// <summary>
		/// Only checks that a code is present, not that it is valid.
		/// </summary>
		public bool HasLicense
		{
			get
			{
				return !string.IsNullOrEmpty(LicenseCode);
			}
		}

		/// <summary>
		/// A shallow copy, and since every property is a string or bool the copy shares nothing
		/// that can change.
		/// </summary>
		public Settings Clone()
		{
			return (Settings)this.MemberwiseClone();
		}
	}
}
