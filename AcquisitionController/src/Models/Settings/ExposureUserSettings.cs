/*
 * Holds one named exposure preset: exposure time, scan count, range, two illumination flags with
 * their offsets, and an MLS flag. Each value lives in a backing field that is read and written
 * only through the base class's GetProperty and SetProperty. The constructor sets the defaults
 * through the same setters, and Clone builds a separate copy while holding the base lock.
 */
namespace AcquisitionController.Models.Settings
{
    using System;
    using Newtonsoft.Json;
    using SoftwareCommon.Models.Settings.UserSettings;

    public class ExposureUserSettings : UserSettingsItem
    {
        private Int32 _exposureTime;
        private Int32 _scans;
        private Int32 _range;
        private Boolean _illumination1;
        private Boolean _illumination2;
        private Int32 _offset1;
        private Int32 _offset2;
        private Boolean _mls;

        /// <summary>
        /// Defaults are 10 ms exposure, 1 scan, 100 µm range, both illuminations on with offsets 3
        /// and -3 µm, and MLS off; these lie within the bounds ExposureSettingsViewModel checks (10
        /// and 300 ms, 0 and 1000 µm, -50 and 50 µm).
        /// </summary>
        public ExposureUserSettings(String name) : base(name)
        {
            ExposureTime = 10;
            Scans = 1;
            Range = 100;
            Illumination1 = true;
            Illumination2 = true;
            Offset1 = 3;
            Offset2 = -3;
            MLS = false;
        }

        [JsonRequired] public Int32 ExposureTime
        {
            get { return GetProperty(ref _exposureTime); }
            set { SetProperty(ref _exposureTime, value); }
        }

        [JsonRequired] public Int32 Scans
        {
            get { return GetProperty(ref _scans); }
            set { SetProperty(ref _scans, value); }
        }

        [JsonRequired] public Int32 Range
        {
            get { return GetProperty(ref _range); }
            set { SetProperty(ref _range, value); }
        }

        [JsonRequired] public Boolean Illumination1
        {
            get { return GetProperty(ref _illumination1); }
            set { SetProperty(ref _illumination1, value); }
        }

        [JsonRequired] public Boolean Illumination2
        {
            get { return GetProperty(ref _illumination2); }
            set { SetProperty(ref _illumination2, value); }
        }

        [JsonRequired] public Int32 Offset1
        {
            get { return GetProperty(ref _offset1); }
            set { SetProperty(ref _offset1, value); }
        }

        [JsonRequired] public Int32 Offset2
        {
            get { return GetProperty(ref _offset2); }
            set { SetProperty(ref _offset2, value); }
        }

        [JsonRequired] public Boolean MLS
        {
            get { return GetProperty(ref _mls); }
            set { SetProperty(ref _mls, value); }
        }

        /// <summary>
        /// Reads every field while ObjectLock is held, starts from the name-only constructor's
        /// defaults and overwrites all of them, and carries ModifiedVersion over so the copy
        /// reports the source's version; all the copied values are value types, so nothing is
        /// shared with the source.
        /// </summary>
        public override Object Clone()
        {
            lock (ObjectLock)
            {
                return new ExposureUserSettings(Name)
                {
                    ExposureTime = ExposureTime,
                    Scans = Scans,
                    Range = Range,
                    Illumination1 = Illumination1,
                    Illumination2 = Illumination2,
                    Offset1 = Offset1,
                    Offset2 = Offset2,
                    MLS = MLS,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
