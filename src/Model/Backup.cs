/*
 * Describes one backup file and builds it from a slash-separated cloud storage key, taking the
 * file name, database and timestamp from parts of that key.
 */
using System;
using System.Text.RegularExpressions;

namespace Installer.Model
{
    public class Backup
    {
        public string FileName { get; set; }

        public string FullPath { get; set; }

        public DateTime Date { get; set; }

        public string Database { get; set; }

        /// <summary>
        /// Needs at least three segments: for a/b/DB/file.bak the database is DB (the third
        /// segment) and the file name is the last one; shorter keys throw.
        /// </summary>
        public static Backup CreateCloud(string awsKey)
        {
            var splits = awsKey.Split('/');

            return new Backup()
            {
                FullPath = awsKey,
                FileName = splits[splits.Length - 1],
                Date = ExtractDateBackupFromFilename(splits[splits.Length - 1]),
                Database = splits[2]
            };
        }

        /// <summary>
        /// Reads year, month, day, hour, minute and second from a four-digit group followed by five
        /// two-digit groups; out-of-range parts make the DateTime constructor throw.
        /// </summary>
        private static DateTime ExtractDateBackupFromFilename(string filename)
        {
            // The date is parsed only from the first match and split on any of the separators the
            // pattern accepts; no match throws.
            MatchCollection m = Regex.Matches(filename, @"[0-9]{4}([\-/ \.])[0-9]{2}[\-/ \.][0-9]{2}([\-/ \.])[0-9]{2}([\-/ \.])[0-9]{2}([\-/ \.])[0-9]{2}");
            var splits = m[0].Value.Split('-', '/', ' ', '.');
            return new DateTime(Int32.Parse(splits[0]), Int32.Parse(splits[1]), Int32.Parse(splits[2]), Int32.Parse(splits[3]), Int32.Parse(splits[4]), Int32.Parse(splits[5]));
        }

    }
}
