using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Remote = LibGit2Sharp.Remote;

namespace Launcher.Git
{
	/// <summary>
	/// Event Handler for progress indication
	/// </summary>
	public class OnProgressChangeEventArgs : EventArgs
	{
		public int Progress { get; set; }
	}

	/// <summary>
	/// Settings for GitClient class.
	/// </summary>
	public class GitSettings
	{
		/// <summary>
		/// Repository url to use.
		/// </summary>
		public string Repository { get; set; }

		/// <summary>
		/// Branch to use.
		/// </summary>
		public string Branch { get; set; }

		/// <summary>
		/// Username for username/password authentication.
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// Password for username/password authentication.
		/// </summary>
		public string Password { get; set; }
	}

	/// <summary>
	/// Object model for a wrapper class for the use of libgit2sharp api.
	/// </summary>
	public class Client
	{
		public GitSettings settings;
		private LibGit2Sharp.Repository repo;

		private readonly string directory;
		public event EventHandler<OnProgressChangeEventArgs> OnProgressChange;

		/// <summary>
		/// Constructor for use with reading and writing settings from json file.
		/// </summary>
		public Client(string directory)
		{
			this.directory = directory;
		}

		public void Close()
		{
			this.repo.Dispose();
			this.repo = null;
		}


		/// <summary>
		/// Initializes a new client from the provided settings.
		/// Initializes a git repository in the provided directory if none exists already. (and return true)
		/// </summary>
		public (bool, string) Initialize(GitSettings settings)
		{
			bool first = false;
			this.settings = settings;
			// An empty branch fails before the directory is touched.
			if (string.IsNullOrEmpty(this.settings.Branch))
				return (false, "No branch provided in git.json");

			try
			{
				if (!LibGit2Sharp.Repository.IsValid(directory))
				{
					LibGit2Sharp.Repository.Init(directory);
					first = true;
				}
			}
			catch (Exception e)
			{
				return (false, "Could not initialize repository: " + e);
			}

			repo = new LibGit2Sharp.Repository(directory);

			return (first, null);
		}

		/// <summary>
		/// Setup the proxy configuration for git to use.
		/// </summary>
		public void SetupProxy(string proxy)
		{
			if (string.IsNullOrEmpty(proxy))
			{
				repo.Config.Unset("http.proxy");
				return;
			}
			repo.Config.Set("http.proxy", proxy);
		}

		/// <summary>
		/// Ensure the our remote always points to new repository.
		/// </summary>
		/// <param name="repository"></param>
		public void UpdateRemote(string repository)
		{
			var remote = repo.Network.Remotes["origin"];
			if (remote == null)
			{
				remote = repo.Network.Remotes.Add("origin", repository);
				repo.Network.Remotes.Update(remote.Name, r => r.Url = repository);
				return;
			}

			// When origin has a different url, it is removed and added again.
			if (remote.Url != repository)
			{
				repo.Network.Remotes.Remove("origin");
				remote = repo.Network.Remotes.Add("origin", repository);
			}

			repo.Network.Remotes.Update(remote.Name, r => r.Url = repository);
		}

		/// <summary>
		/// Tells us if we're up to date with our repository.
		/// </summary>
		public string IsUpdated()
		{
			// Returns null when up to date, otherwise text for the first mismatch. The checks run
			// in order: branch, url, commit, dirty index. This expects origin and origin/<branch>
			// to exist, so a fetch must have run first.
			if (repo.Head.FriendlyName != settings.Branch)
				return "Current branch " + repo.Head.FriendlyName + " does not match the branch from settings: " + settings.Branch + "...";

			if (repo.Network.Remotes["origin"].Url != settings.Repository)
				return "Current repository url " + repo.Network.Remotes["origin"].Url + " does not match the url from settings: " + settings.Repository + "...";

			if (repo.Head.Tip?.Sha != repo.Branches["origin/" + settings.Branch].Tip.Sha)
				return "Current commit " + repo.Head.Tip?.Sha + " hash does not match the remote hash " + repo.Branches["origin/" + settings.Branch].Tip.Sha + "...";

			if (repo.RetrieveStatus().IsDirty)
				return "Working index has been changed, resetting...";

			return null;
		}

		/// <summary>
		/// Returns "" on success and error text otherwise. Callers test with IsNullOrEmpty.
		/// </summary>
		public string Fetch()
		{
			var refSpecs = repo.Network.Remotes["origin"].FetchRefSpecs.Select(x => x.Specification);
			FetchOptions fOptions = new FetchOptions();
			var (credentials, error) = GetCredentials();
			// Without both credentials the remote is never contacted.
			if (!string.IsNullOrEmpty(error))
				return error;

			fOptions.CredentialsProvider = credentials;
			fOptions.OnTransferProgress = Callback_FetchProgress;
			Commands.Fetch(repo, "origin", refSpecs, fOptions, null);
			return "";
		}

		/// <summary>
		/// Updates the repository to latest version.
		/// </summary>
		public string Update()
		{
			// Reset current branch/ref to remote head
			var error = Reset();
			// The first Reset keeps the current commit but discards local edits, so the checkout
			// can switch branches. On a repository with no commits yet it goes straight to the
			// remote tip.
			if (!string.IsNullOrEmpty(error))
				return error;

			// Checkout actual branch
			error = Checkout();
			if (!string.IsNullOrEmpty(error))
				return error;

			// Finally, reset new branch to remote head
			error = Reset(true);
			// This moves the checked-out branch to origin's tip.
			if (!string.IsNullOrEmpty(error))
				return error;

			// Clean working changes.
			CleanWorkingChanges();
			return null;
		}

		public void CleanWorkingChanges()
		{
			foreach (StatusEntry item in repo.RetrieveStatus())
			{
				if (item.State == FileStatus.NewInWorkdir)
				{
					// FilePath is relative and is appended directly, so directory must end with a
					// separator. Only untracked entries are deleted.
					File.Delete(this.directory + item.FilePath);
				}
			}
		}

		private (CredentialsHandler, string) GetCredentials()
		{
			if (string.IsNullOrEmpty(settings.Username) || string.IsNullOrEmpty(settings.Password))
				return (null, "Basic authentication error : Empty username or password in git.json");

			return (
				// username&password
				(url, usernameFromUrl, types) =>
			new UsernamePasswordCredentials()
			{
				Username = settings.Username,
				Password = settings.Password
			}, null
				);
		}

		private string Checkout()
		{
			if (repo.Branches["origin/" + settings.Branch] == null)
				return "Remote branch does not exist : " + settings.Branch;

			// If the local branch is missing, it is created at the remote branch's tip.
			Branch branch = repo.Branches[settings.Branch] ?? repo.CreateBranch(settings.Branch, "origin/" + settings.Branch);

			try
			{
				Commands.Checkout(repo, branch);
			}
			catch (CheckoutConflictException)
			{
				// On a conflict, untracked files are removed and checkout is retried once. A
				// second conflict throws to the caller.
				CleanWorkingChanges();
				Commands.Checkout(repo, branch);
			}
			return null;
		}

		private string Reset(bool remote = false)
		{
			if (repo.Branches["origin/" + settings.Branch] == null)
				return "Remote branch does not exist: " + settings.Branch;

			Branch toReset = repo.Branches["origin/" + settings.Branch];
			// With remote false and an existing commit, the reset stays on the current head.
			if (repo.Head.Tip != null && !remote)
				toReset = repo.Head;

			CheckoutOptions options = new CheckoutOptions
			{
				OnCheckoutProgress = Callback_CheckoutProgress
			};
			repo.Reset(ResetMode.Hard, toReset.Tip, options);
			return null;
		}

		private bool Callback_FetchProgress(TransferProgress progress)
		{
			// Zero total objects reports nothing, which avoids dividing by zero.
			if (progress.TotalObjects <= 0)
				return true;
			//IndexerProgress first so must be 0 - 50 of the total progress.
			var p = ((float)progress.ReceivedObjects / progress.TotalObjects) * 50f;
			OnProgressChange?.Invoke(this, new OnProgressChangeEventArgs
				{
					Progress = (int)p
				});
			return true;
		}

		private void Callback_CheckoutProgress(string path, int completedSteps, int totalSteps)
		{
			// Zero total steps reports nothing, which avoids dividing by zero.
			if (totalSteps <= 0)
				return;
			else
			{
				//Checkoutprogress second so must be 50 - 100 of the total progress.
				var p = ((float)completedSteps / totalSteps) * 50f;
				OnProgressChange?.Invoke(this, new OnProgressChangeEventArgs
				{
					Progress = (int)p + 50
				});
			}
		}
	}
}
