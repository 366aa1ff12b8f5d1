/*
 * Reads and writes the [default] profile of a user's AWS shared files: access keys in
 * .aws\credentials and the region in .aws\config, both found under a profile folder. Read parses
 * each file line by line into a case-insensitive key map and returns empty strings for anything
 * absent. Write rewrites each file, dropping the old [default] section and putting a new one at
 * the top while keeping every other line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Simple.ControlLibrary
{
    /// <summary>The AWS keys and region of a profile's [default] entry.</summary>
    public class AwsCredentials
    {
        public string Region { get; set; }

        public string AccessKeyId { get; set; }

        public string SecretAccessKey { get; set; }
    }

    /// <summary>
    /// The AWS shared credentials of a user profile: <c>.aws\credentials</c> (keys) and
    /// <c>.aws\config</c> (region), [default] profile, as the AWS tools write them.
    /// </summary>
    public static class AwsCredentialsFile
    {
        /// <summary>
        /// Gives the running user's profile folder, for use as the profileFolder argument of Read
        /// and Write.
        /// </summary>
        public static string CurrentUserProfileFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>The <c>.aws</c> folder of a profile folder.</summary>
        public static string AwsFolder(string profileFolder)
        {
            // A null folder yields the relative path ".aws", which resolves against the current
            // directory.
            return Path.Combine(profileFolder ?? string.Empty, ".aws");
        }

        /// <summary>The [default] keys and region; empty values where there are none.</summary>
        public static AwsCredentials Read(string profileFolder)
        {
            Dictionary<string, string> keys = ReadDefault(Path.Combine(AwsFolder(profileFolder), "credentials"), "default");
            Dictionary<string, string> config = ReadDefault(Path.Combine(AwsFolder(profileFolder), "config"), "default");
            return new AwsCredentials
            {
                Region = Value(config, "region"),
                AccessKeyId = Value(keys, "aws_access_key_id"),
                SecretAccessKey = Value(keys, "aws_secret_access_key")
            };
        }

        /// <summary>Sets the [default] keys and region, keeping the files' other profiles.</summary>
        public static void Write(string profileFolder, string region, string accessKeyId, string secretAccessKey)
        {
            // Creating the folder first lets WriteDefault write the files even for a profile that
            // has no .aws folder yet.
            Directory.CreateDirectory(AwsFolder(profileFolder));
            WriteDefault(Path.Combine(AwsFolder(profileFolder), "credentials"), "default",
                new Dictionary<string, string> { { "aws_access_key_id", accessKeyId }, { "aws_secret_access_key", secretAccessKey } });
            WriteDefault(Path.Combine(AwsFolder(profileFolder), "config"), "default",
                new Dictionary<string, string> { { "region", region } });
        }

        private static string Value(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static Dictionary<string, string> ReadDefault(string path, string profile)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With no file, the map stays empty, so Value returns empty strings.
            if (!File.Exists(path)) return values;
            bool inProfile = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Every bracketed line starts a new section; lines before the first header are
                // skipped because inProfile starts false.
                if (line.StartsWith("["))
                {
                    inProfile = string.Equals(line.Trim('[', ']').Trim(), profile, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // The line is split at its first '=', so the value may contain '='. For example,
                // "aws_access_key_id = X" gives key "aws_access_key_id" and value "X". A repeated
                // key keeps its last value.
                int equals = line.IndexOf('=');
                if (inProfile && equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        // Replaces the profile's section with the given values; other sections stay as they are.
        private static void WriteDefault(string path, string profile, Dictionary<string, string> values)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            List<string> kept = new List<string>();
            bool inProfile = false;
            foreach (string line in lines)
            {
                // The matching header itself is dropped too, because inProfile is set before the
                // line is kept.
                if (line.Trim().StartsWith("[")) inProfile = string.Equals(line.Trim().Trim('[', ']').Trim(), profile, StringComparison.OrdinalIgnoreCase);
                // Every section with the profile's name is dropped, along with every other key it
                // held, such as one not passed in values.
                if (!inProfile) kept.Add(line);
            }
            kept.Insert(0, "[" + profile + "]");
            // A null value is written as an empty one. For example, a region of "eu-west-1" makes
            // the file start with "[default]" and then "region = eu-west-1".
            kept.InsertRange(1, values.Select(v => v.Key + " = " + (v.Value ?? string.Empty)));
            File.WriteAllLines(path, kept);
        }
    }
}
