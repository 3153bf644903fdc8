/*
 * Holds one Revit file as a bindable object: its header details read through BasicFileInfo,
 * whether it was open or active in Revit, an Include flag, and the warnings, errors, inputs and
 * outputs recorded against it. It is built either from a path on disk or from an open Document,
 * and for a cloud model the details come from its local cache copy. Every property raises
 * PropertyChanged only when its value actually changes. Setting Path also notifies the Directory,
 * FileName and IsBackupFile values derived from it.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace Brimeto.Ribbon.DynaOne
{
    public class RevitFile : INotifyPropertyChanged
    {
        /// <summary>
        /// Matches a name ending in a dot followed by exactly four digits, so "Tower.0012" matches
        /// while "Tower.12" and "Tower.12345" do not.
        /// </summary>
        private Regex backupNameRegex = new Regex(@"\.\d{4}$");
        private bool processed = false;
        /// <summary>
        /// The dictionaries start empty rather than null, so callers can add entries without
        /// creating them first.
        /// </summary>
        private Dictionary<string, string> warnings = new Dictionary<string, string>();
        private Dictionary<string, string> errors = new Dictionary<string, string>();
        private Dictionary<string, string> inputs = new Dictionary<string, string>();
        private Dictionary<string, string> outputs = new Dictionary<string, string>();
        private string warning = "";
        private string error = "";
        private string output = "";
        private string input = "";
        private string openWarnings = "";

        #region RevitAPI

        /// <summary>
        /// Set by the Document constructor; an instance built from a path keeps both false unless a
        /// caller assigns them.
        /// </summary>
        private bool wasActive;
        private bool wasOpened;

        #endregion RevitAPI

        #region BasicFileInfo

        /// <summary>
        /// Stays null when SetInfo never runs or the header is not valid; Directory and FileName
        /// then return null and IsBackupFile returns false.
        /// </summary>
        private string path;
        private FileType fileType;
        private bool isWorkshared;
        private bool isCentral;
        private bool isLocal;
        private string version;
        /// <summary>
        /// Stays 0 unless the format string parses as an integer.
        /// </summary>
        private int versionAsInt;
        private bool isSavedInLaterVersion;
        private string username;

        #endregion BasicFileInfo

        /// <summary>
        /// No existence check is made; the path goes straight to BasicFileInfo.Extract.
        /// </summary>
        public RevitFile(string path)
        {
            SetInfo(path);
        }

        /// <summary>
        /// An unsaved document with a blank PathName leaves every field at its default, including
        /// WasOpened. A saved one is marked as opened even when no file details could be read.
        /// </summary>
        public RevitFile(Document doc, bool isActive = false)
        {
            if (!String.IsNullOrWhiteSpace(doc.PathName))
            {
                // For a cloud model, the details are read from the local cache file found for the
                // document and the running application's version number, not from PathName. If
                // that cache file is missing, the model gets no file details.
                if (doc.IsModelInCloud)
                {
                    // Its a BIM 360 file
                    // Check if the cached location exists, if not, we skip it
                    string cachePath = Utils.Utils.GetCloudModelLocalCacheFilepath(doc, doc.Application.VersionNumber);
                    if (File.Exists(cachePath))
                        SetInfo(cachePath);
                }
                else if (File.Exists(doc.PathName))
                {
                    SetInfo(doc.PathName);
                }
                // Runs after both branches, so it applies whether or not a file was found.
                WasOpened = true;
                WasActive = isActive;
            }
        }

        private bool include;
        public bool Include
        {
            get
            {
                return include;
            }
            set
            {
                if (include == value) return;
                include = value;
                NotifyPropertyChanged("Include");
            }
        }

        /// <summary>
        /// Writes nothing when the extracted info is not a valid object, so the instance keeps a
        /// null Path and default flags.
        /// </summary>
        private void SetInfo(string path)
        {
            BasicFileInfo info = BasicFileInfo.Extract(path);
            if (info.IsValidObject)
            {
                Path = path;
                FileType = GetFileType(path);
                IsWorkshared = info.IsWorkshared;
                Version = info.Format;
                // A format of "2023" sets VersionAsInt to 2023; a non-numeric format leaves the
                // previous value, which is 0 on a new instance.
                int v = 0;
                if (int.TryParse(info.Format, out v))
                    VersionAsInt = v;
                IsCentral = info.IsCentral;
                // Counts as local if the file is a local copy or was created as local.
                IsLocal = (info.IsLocal || info.IsCreatedLocal);
                IsSavedInLaterVersion = info.IsSavedInLaterVersion;
                Username = info.Username;
            }
        }

        /// <summary>
        /// Any extension other than the two listed, including none, maps to rte.
        /// </summary>
        private FileType GetFileType(string path)
        {
            string ext = System.IO.Path.GetExtension(path);
            FileType type = FileType.rte;
            // The match is case-sensitive: "Model.RVT" yields ".RVT" and falls through to rte.
            switch (ext)
            {
                case ".rvt": type = FileType.rvt; break;
                case ".rfa": type = FileType.rfa; break;
            }
            return type;
        }

        public bool WasActive
        {
            get { return wasActive; }
            set
            {
                if (wasActive == value) return;
                wasActive = value;
                NotifyPropertyChanged();
            }
        }

        public bool WasOpened
        {
            get { return wasOpened; }
            set
            {
                if (wasOpened == value) return;
                wasOpened = value;
                NotifyPropertyChanged();
            }
        }

        public string Path
        {
            get { return path; }
            set
            {
                // Ordinal comparison means a change only in letter case still counts as a new path
                // and raises notifications.
                if (System.String.Equals(path, value, System.StringComparison.Ordinal)) return;
                path = value;
                // Directory, FileName and IsBackupFile are computed from path and have no setters,
                // so their change notices must be raised here.
                NotifyPropertyChanged(nameof(Directory));
                NotifyPropertyChanged(nameof(FileName));
                NotifyPropertyChanged(nameof(IsBackupFile));
                NotifyPropertyChanged(nameof(Path));
            }
        }

        public string Directory
        {
            get
            {
                return System.IO.Path.GetDirectoryName(Path);
            }
        }

        public string FileName
        {
            get
            {
                return System.IO.Path.GetFileNameWithoutExtension(Path);
            }
        }

        public bool IsBackupFile
        {
            get
            {
                // The null check covers a null Path. For "Tower.0012.rvt" the extension is
                // stripped first, leaving "Tower.0012", which matches the regex.
                return FileName != null && backupNameRegex.IsMatch(FileName);
            }
        }

        public FileType FileType
        {
            get { return fileType; }
            // Private, so only SetInfo changes the type after construction.
            private set
            {
                if (fileType == value) return;
                fileType = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsWorkshared
        {
            get { return isWorkshared; }
            set
            {
                if (isWorkshared == value) return;
                isWorkshared = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsCentral
        {
            get { return isCentral; }
            set
            {
                if (isCentral == value) return;
                isCentral = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsLocal
        {
            get { return isLocal; }
            set
            {
                if (isLocal == value) return;
                isLocal = value;
                NotifyPropertyChanged();
            }
        }

        public string Version
        {
            get { return version; }
            set
            {
                if (System.String.Equals(version, value, System.StringComparison.Ordinal)) return;
                version = value;
                NotifyPropertyChanged();
            }
        }

        public int VersionAsInt
        {
            get { return versionAsInt; }
            set
            {
                if (versionAsInt == value) return;
                versionAsInt = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsSavedInLaterVersion
        {
            get { return isSavedInLaterVersion; }
            set
            {
                if (isSavedInLaterVersion == value) return;
                isSavedInLaterVersion = value;
                NotifyPropertyChanged();
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                if (System.String.Equals(username, value, System.StringComparison.Ordinal)) return;
                username = value;
                NotifyPropertyChanged();
            }
        }

        public bool Processed
        {
            get { return processed; }
            set
            {
                if (processed == value) return;
                processed = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Object.Equals compares dictionaries by reference. Assigning a different dictionary with
        /// the same entries still notifies, but adding or removing entries in the current one never
        /// does.
        /// </summary>
        public Dictionary<string, string> Warnings
        {
            get { return warnings; }
            set
            {
                if (Object.Equals(warnings, value)) return;
                warnings = value;
                NotifyPropertyChanged();
            }
        }
        public Dictionary<string, string> Errors
        {
            get { return errors; }
            set
            {
                if (Object.Equals(errors, value)) return;
                errors = value;
                NotifyPropertyChanged();
            }
        }

        public Dictionary<string, string> Inputs
        {
            get { return inputs; }
            set
            {
                if (Object.Equals(inputs, value)) return;
                inputs = value;
                NotifyPropertyChanged();
            }
        }

        public Dictionary<string, string> Outputs
        {
            get { return outputs; }
            set
            {
                if (Object.Equals(outputs, value)) return;
                outputs = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Like the other string properties, this one uses an ordinal comparison, so only an exact
        /// character match suppresses the notification.
        /// </summary>
        public string Warning
        {
            get { return warning; }
            set
            {
                if (System.String.Equals(warning, value, System.StringComparison.Ordinal)) return;
                warning = value;
                NotifyPropertyChanged();
            }
        }

        public string Error
        {
            get { return error; }
            set
            {
                if (System.String.Equals(error, value, System.StringComparison.Ordinal)) return;
                error = value;
                NotifyPropertyChanged();
            }
        }

        public string Output
        {
            get { return output; }
            set
            {
                if (System.String.Equals(output, value, System.StringComparison.Ordinal)) return;
                output = value;
                NotifyPropertyChanged();
            }
        }

        public string Input
        {
            get { return input; }
            set
            {
                if (System.String.Equals(input, value, System.StringComparison.Ordinal)) return;
                input = value;
                NotifyPropertyChanged();
            }
        }

        public string OpenWarnings
        {
            get { return openWarnings; }
            set
            {
                if (System.String.Equals(openWarnings, value, System.StringComparison.Ordinal)) return;
                openWarnings = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name. The null-conditional call does
        /// nothing when no handler is subscribed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
