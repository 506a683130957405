/*
 * Edits one saved storage settings entry: the path, directory and file patterns, format,
 * compression, and the project and autosave flags. LoadModelToEdition copies the model into the
 * edit fields, and SaveToModel writes them back without any conversion. The path must be an
 * existing directory. The remaining checks go to ImageSaver, and every one of them reads
 * FormatEdit. The registrations pass lists of related property names; for example, FormatEdit
 * names FileEdit, DirectoryEdit, CompressionEdit and ProjectEdit, whose validators all read the
 * format. AutosaveEdit is never registered, so it carries no validator.
 */
#region Using Directives
using Camera.Models.Settings;
using ImageIO.Services;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using System.IO;
using System.Collections.Generic;
#endregion

namespace Camera.UI
{
    public class StorageSettingsViewModel : UserSettingsItemViewModel<StorageUserSettings>
    {
        #region Member Variables
        /// <summary>
        /// Edit copies of the model fields; changes stay here until SaveToModel copies them back.
        /// </summary>
        private string _pathEdit;
        private string _directoryEdit;
        private string _fileEdit;
        private string _formatEdit;
        private string _compressionEdit;
        private bool _projectEdit;
        private bool _autosaveEdit;
        #endregion

        #region Properties
        public string PathEdit
        {
            get { return _pathEdit; }
            set
            {
                // An equal value returns early, so SetEditionProperty is reached only on a real
                // change.
                if (_pathEdit == value) return;
                SetEditionProperty(nameof(PathEdit), ref _pathEdit, value);
            }
        }

        public string DirectoryEdit
        {
            get { return _directoryEdit; }
            set
            {
                if (_directoryEdit == value) return;
                SetEditionProperty(nameof(DirectoryEdit), ref _directoryEdit, value);
            }
        }

        public string FileEdit
        {
            get { return _fileEdit; }
            set
            {
                if (_fileEdit == value) return;
                SetEditionProperty(nameof(FileEdit), ref _fileEdit, value);
            }
        }

        public string FormatEdit
        {
            get { return _formatEdit; }
            set
            {
                if (_formatEdit == value) return;
                SetEditionProperty(nameof(FormatEdit), ref _formatEdit, value);
            }
        }

        public string CompressionEdit
        {
            get { return _compressionEdit; }
            set
            {
                if (_compressionEdit == value) return;
                SetEditionProperty(nameof(CompressionEdit), ref _compressionEdit, value);
            }
        }

        public bool ProjectEdit
        {
            get { return _projectEdit; }
            set
            {
                if (_projectEdit == value) return;
                SetEditionProperty(nameof(ProjectEdit), ref _projectEdit, value);
            }
        }

        public bool AutosaveEdit
        {
            get { return _autosaveEdit; }
            set
            {
                if (_autosaveEdit == value) return;
                SetEditionProperty(nameof(AutosaveEdit), ref _autosaveEdit, value);
            }
        }
        #endregion

        #region Constructors
        public StorageSettingsViewModel(StorageUserSettings model, AppServices services) : base(model, services)
        {
            // Register properties for observers
            RegisterProperty(nameof(PathEdit), ValidatePathEdit, new List<ViewModelCommand>() { SaveCommand });
            // The directory and file validators each read the other's value, so each registration
            // names the other property.
            RegisterProperty(nameof(DirectoryEdit), ValidateDirectoryEdit, new List<ViewModelCommand>() { SaveCommand }, new List<string> { nameof(FileEdit) });
            RegisterProperty(nameof(FileEdit), ValidateFileEdit, new List<ViewModelCommand>() { SaveCommand }, new List<string> { nameof(DirectoryEdit) });
            // Every ImageSaver check reads the format, so this registration names the four
            // properties whose validators depend on it.
            RegisterProperty(nameof(FormatEdit), ValidateFormatEdit, new List<ViewModelCommand>() { SaveCommand }, new List<string> { nameof(FileEdit), nameof(DirectoryEdit), nameof(CompressionEdit), nameof(ProjectEdit) });
            RegisterProperty(nameof(CompressionEdit), ValidateCompressionEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(ProjectEdit), ValidateProjectEdit, new List<ViewModelCommand>() { SaveCommand });
        }
        #endregion

        #region Methods
        protected override void SaveToModel()
        {
            // Save edition to model
            Model.Path = PathEdit;
            Model.Directory = DirectoryEdit;
            Model.File = FileEdit;
            Model.Format = FormatEdit;
            Model.Compression = CompressionEdit;
            Model.Project = ProjectEdit;
            Model.Autosave = AutosaveEdit;

            // Call base function to mark this object as not dirty
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // Set edition properties
            PathEdit = Model.Path;
            DirectoryEdit = Model.Directory;
            FileEdit = Model.File;
            FormatEdit = Model.Format;
            CompressionEdit = Model.Compression;
            ProjectEdit = Model.Project;
            AutosaveEdit = Model.Autosave;

            // Call base function to mark this object as not dirty
            base.LoadModelToEdition();
        }

        private string ValidatePathEdit()
        {
            // Directory.Exists returns false for null, empty or inaccessible paths as well as
            // missing ones, so all of these give this message.
            if (!Directory.Exists(PathEdit))
            {
                return "Specified directory does not exist.";
            }

            return null;
        }

        private string ValidateDirectoryEdit()
        {
            // The argument order differs between the two checks: format, directory, file here, and
            // format, file, directory in ValidateFileEdit.
            return ImageSaver.ValidateDirectory(FormatEdit, DirectoryEdit, FileEdit);
        }

        private string ValidateFileEdit()
        {
            return ImageSaver.ValidateFile(FormatEdit, FileEdit, DirectoryEdit);
        }

        private string ValidateFormatEdit()
        {
            return ImageSaver.ValidateFormat(FormatEdit);
        }

        private string ValidateCompressionEdit()
        {
            // Compression and the project flag are both judged against the current format.
            return ImageSaver.ValidateCompression(FormatEdit, CompressionEdit);
        }

        private string ValidateProjectEdit()
        {
            return ImageSaver.ValidateProject(FormatEdit, ProjectEdit);
        }
        #endregion
    }
}
