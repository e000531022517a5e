using velneRex.Encrypter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Launcher
{
	public class Settings
	{
		/// <summary>
		/// The url of the repository
		/// </summary>
		public string Repository { get; set; }

		private string _branch;
		/// <summary>
		/// The branch of the repository to fetch
		/// </summary>
		public string Branch 
		{
			get
			{
				// When ForceBranch is non-empty it wins over the stored branch. Serialization
				// reads this getter, so Write saves the forced branch as Branch.
				if (!string.IsNullOrEmpty(ForceBranch))
					return ForceBranch;
				return _branch;
			}
			set { _branch = value; }
		}

		/// <summary>
		/// Forces the settings to fetch this branch of the repository
		/// </summary>
		public string ForceBranch { get; set; }

		/// <summary>
		/// The name of the exe to launch relative to the repositories root
		/// </summary>
		public string Executable { get; set; }

		public bool AlwaysRestart { get; set; } = true;

		/// <summary>
		/// Username for username/password authentication.
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// Password for username/password authentication.
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// When enabled the launcher will restart itself if changes were detected.
		/// </summary>
		public bool Monitoring { get; set; }
		public int Interval { get; set; } = 240;
		/// <summary>
		/// When enabled the launcher will restart itself if it detects a resolution change.
		/// </summary>
		public bool RestartOnResolutionChange { get; set; } = false;

		/// <summary>
		/// Reads a json file and returns the object.
		/// </summary>
		/// <param name="filename">The file to read from.</param>
		/// <returns>A new init'ed settings object with json data.</returns>
		public static Settings Read(string filename)
		{
			string contents = File.ReadAllText(filename);

			// An empty file is rejected here instead of being handed to Load.
			if (String.IsNullOrEmpty(contents))
				throw new Exception(filename + " is empty. Expects JSON.");

			return Load(contents);
		}

		/// <summary>
		/// Reads a json file from the network and returns the object.
		/// </summary>
		/// <param name="url">The url of the file to read from.</param>
		/// <param name="mergeWith">The file to merge the settings with.</param>
		/// <returns>A new init'ed settings object with json data.</returns>
		public static Settings ReadFromNetwork(string url, string mergeWith = "")
		{
			using (WebClient client = new WebClient())
			{
				string contents = client.DownloadString(url);
				if (!string.IsNullOrEmpty(mergeWith))
				{
					JObject localJson;
					string localContents = File.ReadAllText(mergeWith);
					try
					{
						localJson = JObject.Parse(localContents);
					}
					catch (Exception)
					{
						// Failed to parse json. Maybe it's encrypted?
						byte[] buffer = Encoding.ASCII.GetBytes(localContents);
						// CryptBuffer changes the buffer in place and returns false on failure.
						// Text goes through ASCII both ways, so settings must be ASCII to
						// round-trip.
						if (!Encrypter.CryptBuffer(buffer))
							throw new Exception("Could not decrypt JSON formatted settings from disk.");
						localJson = JObject.Parse(Encoding.ASCII.GetString(buffer));
					}
					JObject networkJson;
					try
					{
						networkJson = JObject.Parse(contents);
					}
					catch (Exception)
					{
						// Failed to parse json. Maybe it's encrypted?
						byte[] buffer = Encoding.ASCII.GetBytes(contents);
						if (!Encrypter.CryptBuffer(buffer))
							throw new Exception("Could not decrypt JSON formatted settings from network.");
						networkJson = JObject.Parse(Encoding.ASCII.GetString(buffer));
					}
					// Network values override local ones for the same key, and arrays are unioned.
					// For example, local {"Branch":"a","Interval":60} merged with network
					// {"Branch":"b"} gives Branch "b" and Interval 60.
					localJson.Merge(networkJson, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union });
					return Load(localJson.ToString());
				}

				return Load(contents);
			}
		}

		public static bool Write(string filename, Settings settings)
		{
			try
			{
				// Write always encrypts. Read and Load accept both plain and encrypted text.
				string contents = Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
				byte[] buffer = Encoding.ASCII.GetBytes(contents);

				if (!Encrypter.CryptBuffer(buffer))
					throw new Exception("Could not encrypt JSON formatted settings for " + filename);

				File.WriteAllText(filename, Encoding.ASCII.GetString(buffer));
			}
			catch (Newtonsoft.Json.JsonWriterException)
			{
				// Only JSON writer errors become false. IO errors and a failed encryption
				// propagate as exceptions.
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Plain JSON is tried first, and decryption only if parsing throws.
		/// </summary>
		private static Settings Load(string contents)
		{
			try
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>(contents);
			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
				// Failed to parse json. Try to decrypt.
				byte[] buffer = Encoding.ASCII.GetBytes(contents);

				// Bad key?
				if (!Encrypter.CryptBuffer(buffer))
					throw new Exception("Could not decrypt buffer.");

				return Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>(Encoding.ASCII.GetString(buffer));
			}
		}
	}
}
