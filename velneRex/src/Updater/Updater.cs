/*
 * Updates local files from a JSON manifest stored per type in an S3 bucket. GetModified reads only
 * the manifest's Last-Modified header; Check parses the manifest and compares its first entry with
 * the caller's version to decide what to download and what to delete. Update takes those lists,
 * downloads into a temp folder, backs up the files it will replace or remove, then copies and
 * deletes, restoring backups and rethrowing on failure. Files are addressed by bare name, so they
 * land relative to the process's current directory, and OnFileUpdate is raised once per copied
 * file.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace velneRex.Updater
{
    public class OnFileUpdateEventArgs : EventArgs
    {
        public string Name { get; set; }
    }

    public static class Updater
    {
        public static string Bucket { get; set; } = "universal-update-files";

        public static event System.EventHandler<OnFileUpdateEventArgs> OnFileUpdate;

        public static string GetModified(string type)
        {
            //Check for last modified header
            var httpRequest = WebRequest.Create("https://" + Bucket + ".s3-eu-west-1.amazonaws.com/" + type + "/updates.json");
            httpRequest.Method = "HEAD";
            using (var httpResponse = httpRequest.GetResponse())
            {
                // Read before Close, which disposes the response.
                var lastModified = httpResponse.Headers["Last-Modified"];
                httpResponse.Close();
                if (lastModified != null)
                {
                    return lastModified;
                }
            }

            // An empty string means the response had no Last-Modified header.
            return "";
        }

        public static (string version, List<string> downloadLinks, List<string> removeFiles) Check(string type, string version)
        {
            //Get the updates.json file

            var httpRequest = WebRequest.Create("https://" + Bucket + ".s3-eu-west-1.amazonaws.com/" + type + "/updates.json");
            httpRequest.Timeout = 5000;

            string json;

            using (var httpResponse = httpRequest.GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    json = streamReader.ReadToEnd();
                }
                httpResponse.Close();
            }

            JObject obj = JObject.Parse(json);

            // The manifest's first property is taken as the newest version; if the manifest does
            // not start with a property or is already at the caller's version, an empty version
            // and null lists are returned.
            if (!(obj.First is JProperty updateObj) || updateObj.Name == version)
            {
                return ("", null, null);
            }

            Dictionary<string, string> downloadList = new Dictionary<string, string>();

            // Each property under the newest version maps a file name to its download URL; only
            // the URLs are returned.
            foreach(JProperty file in updateObj.Value)
            {
                if (!file.HasValues)
                {
                    return ("", null, null);
                }

                downloadList.Add(file.Name, file.Value.ToString());
            }
            
            var removeFilesList = new List<string>();
            JProperty last = obj.Last as JProperty;

            // The last property is read as the oldest listed version; when it differs from the
            // newest, its files that the newest no longer lists are returned for removal. Example:
            // newest lists a and b, oldest lists a and c, so c is removed.
            if(last?.Name != updateObj.Name)
            {
                //We have skipped updates! Get the files that should be removed
                foreach (JProperty removeFile in last.Value)
                {
                    if(removeFile.HasValues && !downloadList.ContainsKey(removeFile.Name))
                    {
                        removeFilesList.Add(removeFile.Name);
                    }
                }
            }

            return (updateObj.Name, downloadList.Values.ToList(), removeFilesList);
        }

        public static void Update(List<string> files, List<string> removeFiles)
        {
            // An empty download list skips the removals too.
            if (files.Count <= 0)
            {
                return;
            }

            var downloaded = new List<string>();

            using (var webClient = new WebClient())
            {
                foreach (var url in files)
                {
                    string filename = GetFilename(url);

                    if (string.IsNullOrEmpty(filename))
                    {
                        throw new Exception($"Could not extract filename out of {url}");
                    }

                    // All downloads finish before any local file is touched, so a failed download
                    // throws with the installed files unchanged.
                    webClient.DownloadFile(url, GetDownloadDirectory() + filename);

                    downloaded.Add(filename);
                }
            }

            var revert = new List<string>();

            //Backup
            foreach (var file in files)
            {
                string filename = GetFilename(file);

                if(string.IsNullOrEmpty(filename))
                {
                    continue;
                }

                // Only files that already exist are backed up and listed for revert; newly added
                // files are not removed on failure.
                if(File.Exists(filename))
                {
                    revert.Add(filename);
                    File.Copy(filename, GetBackupDirectory() + filename, true);
                }
            }

            foreach (var fileToRemove in removeFiles)
            {
                if (File.Exists(fileToRemove))
                {
                    revert.Add(fileToRemove);
                    File.Copy(fileToRemove, GetBackupDirectory() + fileToRemove, true);
                }
            }

            //Copy & delete
            try
            {
                Copy(downloaded);
                Delete(removeFiles);
            }
            catch (Exception e)
            {
                // Rolls back by copying each backup over its target, then removes the temp folders
                // before rethrowing.
                Revert(revert);
                CleanUp();
                throw e;
            }

            CleanUp();
        }

        private static void Copy(List<string> downloaded)
        {
            foreach (var file in downloaded)
            {
                // Overwrites the installed file, then raises the event with the bare file name.
                File.Copy(GetDownloadDirectory() + file, file, true);
                OnFileUpdateEventArgs eventArgs = new OnFileUpdateEventArgs();
                eventArgs.Name = file;
                OnFileUpdate?.Invoke(null, eventArgs);
            }
        }

        private static void Delete(List<string> deleteList)
        {
            foreach (var fileToRemove in deleteList)
            {
                File.Delete(fileToRemove);
            }
        }

        private static void Revert(List<string> revert)
        {
            foreach (var file in revert)
            {
                File.Copy(GetBackupDirectory() + file, file, true);
            }
        }

        private static string GetFilename(string location)
        {
            // Takes the last segment of the URL path, so a URL ending in /x/app.dll gives app.dll
            // and a URL with no file part gives an empty string.
            return Path.GetFileName(new Uri(location).LocalPath);
        }

        private static void CleanUp()
        {
            // Each getter creates its folder if missing just before it is deleted recursively with
            // its contents.
            Directory.Delete(GetDownloadDirectory(), true);
            Directory.Delete(GetBackupDirectory(), true);
        }

        private static string GetDownloadDirectory()
        {
            var path = GetTempDirectory() + "download/";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        private static string GetBackupDirectory()
        {
            var path = GetTempDirectory() + "backup/";
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Shared parent of the download and backup folders under the user temp path.
        /// </summary>
        private static string GetTempDirectory()
        {
            var path = Path.GetTempPath() + "universal_updater/";
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
