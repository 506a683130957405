/*
 * Named, per-user storage settings: the root path, directory and file name patterns, output
 * format, compression, and the project and autosave flags. Every property goes through the base
 * class's GetProperty and SetProperty on its own backing field. The constructor fills in defaults,
 * and Clone copies every value into a new instance under the base class's lock.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;
using System.ComponentModel;

namespace Camera.Models.Settings
{
    public class StorageUserSettings : UserSettingsItem
    {
        #region Fields

        private string _path;
        private string _directory;
        private string _file;
        private string _format;
        private string _compression;
        private bool _project;
        private bool _autosave;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageUserSettings"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        public StorageUserSettings(string name) : base(name)
        {
            // The escaped backslash makes this the path C:\Temp.
            Path = "C:\\Temp";
            // The bracketed tokens are stored as literal pattern text; this class does not expand
            // them.
            Directory = "[P]_[S]";
            File = "[CH]_[T]";
            // The default format is not one of the formats that StorageSettingsConverterV2_2_0_0
            // strips, so items created with defaults survive that conversion.
            Format = "OME-TIFF Stack";
            Compression = "None";
            Project = false;
            Autosave = false;
        }

        #endregion

        #region Public Properties

        [JsonRequired]
        public string Path
        {
            get
            {
                return GetProperty(ref _path);
            }
            set
            {
                SetProperty(ref _path, value);
            }
        }

        [JsonRequired]
        public string Directory
        {
            get
            {
                return GetProperty(ref _directory);
            }
            set
            {
                SetProperty(ref _directory, value);
            }
        }

        [JsonRequired]
        public string File
        {
            get
            {
                return GetProperty(ref _file);
            }
            set
            {
                SetProperty(ref _file, value);
            }
        }

        [JsonRequired]
        public string Format
        {
            get
            {
                return GetProperty(ref _format);
            }
            set
            {
                SetProperty(ref _format, value);
            }
        }

        [JsonRequired]
        public string Compression
        {
            get
            {
                return GetProperty(ref _compression);
            }
            set
            {
                SetProperty(ref _compression, value);
            }
        }

        /// <summary>
        /// Project is the only property marked with DefaultValue rather than JsonRequired, so JSON
        /// without it still deserializes; the constructor has already set it to false.
        /// </summary>
        [DefaultValue(false)]
        public bool Project
        {
            get
            {
                return GetProperty(ref _project);
            }
            set
            {
                SetProperty(ref _project, value);
            }
        }

        /// <summary>
        /// Autosave is required even though it is a bool, so JSON without it fails to deserialize.
        /// </summary>
        [JsonRequired]
        public bool Autosave
        {
            get
            {
                return GetProperty(ref _autosave);
            }
            set
            {
                SetProperty(ref _autosave, value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public override object Clone()
        {
            lock (ObjectLock)
            {
                // The initializer overwrites every default set by the name constructor, and
                // copying ModifiedVersion keeps the clone at the same version as its source.
                return new StorageUserSettings(Name)
                {
                    Path = Path,
                    Directory = Directory,
                    File = File,
                    Format = Format,
                    Compression = Compression,
                    Project = Project,
                    Autosave = Autosave,
                    ModifiedVersion = ModifiedVersion,
                };
            }
        }

        #endregion
    }
}
