/*
 * Wraps the git Client for one working directory. Initialize must run first: it creates the
 * client, forwards its progress events, prepares the repository, sets the origin remote and sets
 * or clears the proxy. Fetch, IsUpdated and Update then hand off to the client, and Close disposes
 * it.
 */
using velneRex;
using Launcher.Git;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace Launcher
{
	public class Updater
	{
		private Client _client;
		private readonly string _directory;
		private BackgroundWorker _worker;

		/// <summary>Initializes a new instance of the <see cref="T:Launcher.Updater" /> class.</summary>
		/// <param name="targetDirectory">The target directory.</param>
		public Updater(string targetDirectory)
		{
			_directory = targetDirectory;
		}

		public Updater()
		{
			// The trailing slash matters because CleanWorkingChanges builds paths by plain
			// concatenation of directory and file path.
			_directory = System.IO.Directory.GetCurrentDirectory() + "/data/";
		}

		public void Close()
		{
			// Requires Initialize to have run first, because _client is null until then.
			_client.Close();
			_client = null;
		}

		public void SetWorker(BackgroundWorker worker)
		{
			_worker = worker;
		}

		public void Initialize(string repository, string branch, string username, string password)
		{
			_client = new Client(_directory);
			_client.OnProgressChange += ReceiveStatus;
			// Setup git settings
			GitSettings git_settings = new GitSettings
			{
				Repository = repository,
				Branch = branch,
				Username = username,
				Password = password
			};
			(bool first, string error) = _client.Initialize(git_settings);
			if (!string.IsNullOrEmpty(error))
				throw new Exception("Error initializing git: " + error);

			if (first)
			{
				Logger.Debug("Repository initialized at " + _directory);
			}

			_client.UpdateRemote(repository);

			Uri uri = new Uri("https://bitbucket.org");
			// GetProxy returns the destination itself when no proxy applies, so an equal string
			// means a direct connection and "" clears http.proxy.
			var proxy = WebRequest.DefaultWebProxy.GetProxy(uri).OriginalString;
			_client.SetupProxy(proxy != uri.OriginalString ? proxy : "");
		}

		public void Update()
		{
			var error = _client.Update();
			if (!string.IsNullOrEmpty(error))
				Logger.Error("Error updating: " + error);
		}

		public string Fetch()
		{
			return _client.Fetch();
		}

		public string IsUpdated()
		{
			return _client.IsUpdated();
		}

		private void ReceiveStatus(object sender, OnProgressChangeEventArgs e)
		{
			// Progress runs 0 to 50 during fetch and 50 to 100 during checkout, and is dropped
			// when no worker is set.
			_worker?.ReportProgress(e.Progress);
		}
	}
}
