/*
 * Parses an S3 object key into repository, archive name and data set, then derives an archive
 * timestamp and a full-backup flag from the archive name. The constructor fills these fields only
 * for two-segment index keys or three-segment keys ending in ".bld"; any other key leaves
 * IsValidArchive false. The static date parser turns the archive name, minus its repository
 * prefix, into a date.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace VelraDex
{
    public class S3BackupItem
    {
        public S3Object Object;
        public string S3_Key
        {
            get
            {
                return Object.Key;
            }
        }
        public string S3_Repo;
        public string S3_ArchiveName;
        public string S3_DataSet;
        public DateTime ArchiveDate;
        public bool IsValidArchive = false;
        public bool IsFullBackup = false;
        public bool IsIndex = false;
        private string _TemporaryArchiveLocation;
        public string TemporaryArchiveLocation { get => _TemporaryArchiveLocation; set => _TemporaryArchiveLocation = value; }
        public S3BackupItem(S3Object obj)
        {
            Object = obj;
            var Split_Key = obj.Key.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            // RemoveEmptyEntries means leading, trailing or doubled slashes add no segments, so
            // "/repo/archive/" still counts as two.
            switch (Split_Key.Count())
            {
                //Indexes
                case 2:
                    S3_Repo = Split_Key[0];
                    S3_ArchiveName = Split_Key[1];
                    S3_DataSet = "";
                    IsIndex = true;
                    break;
                //Data files
                case 3:
                    // A three-segment key without the ".bld" suffix returns here with the
                    // repository, archive and flag fields unset.
                    if (!obj.Key.EndsWith(".bld"))
                    {
                        return;
                    }
                    S3_Repo = Split_Key[0];
                    S3_ArchiveName = Split_Key[1];
                    S3_DataSet = Split_Key[2];
                    IsIndex = false;
                    break;
                default:
                    return;
            }

            // Removes every occurrence of "Repo-", e.g. repo "db" and archive "db-2023-05-14+0930"
            // leave "2023-05-14+0930".
            string Archive = S3_ArchiveName.Replace(S3_Repo + "-", "");
            // Checked on the unstripped archive name.
            IsFullBackup = S3_ArchiveName.Contains("[FULL]");

            var Date = GetDateFromArchiveName(Archive);
            // On a failed parse ArchiveDate keeps its default value, so IsValidArchive is the only
            // sign of a usable date.
            if(Date != null)
            {
                ArchiveDate = Date.Value;
                IsValidArchive = true;
            }
        }

        public override string ToString()
        {
            return Object.Key;
        }

        public static DateTime? GetDateFromArchiveName(string ArchiveName)
        {
            var date_time_parts = ArchiveName.Split('+');
            // Exactly one '+' is required.
            if(date_time_parts.Length != 2)
            {
                return null;
            }

            // Exactly two '-' are required in the date part.
            var date_parts = date_time_parts[0].Split('-');
            if(date_parts.Length != 3)
            {
                return null;
            }
            // Expects the part before '+' as year-month-day and the part after as at least four
            // digits of hour then minute, e.g. "2023-05-14+0930" gives 2023-05-14 09:30:00.
            // A shorter time, non-numeric parts or an impossible date give null.
            try
            {
                // Characters after the first four of the time part are ignored.
                return new DateTime(Convert.ToInt32(date_parts[0]), Convert.ToInt32(date_parts[1]), Convert.ToInt32(date_parts[2]), Convert.ToInt32(date_time_parts[1].Substring(0, 2)), Convert.ToInt32(date_time_parts[1].Substring(2, 2)), 0);
            }
            catch(Exception e) when (e is FormatException || e is OverflowException || e is ArgumentOutOfRangeException)
            {
                return null;
            }

        }
    }
}
