/*
 * Holds the parameters of one acquisition run and checks them while it is built, so an instance
 * cannot exist with a mismatched channel/camera sequence, duplicate or disallowed channel names,
 * or a color list whose length differs from the names. The constructor runs
 * ValidateChannelSequence, which also yields the camera count, then ValidateChannelNames, then the
 * color count check. It then sets defaults such as a timestamped directory name and the first time
 * point. Position, TimePoint, Coordinates and the other setters can change later, while the
 * sequences, names and colors have no setters.
 */
namespace Camera.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using ImageIO.Models;
    using Newtonsoft.Json;

    public class AcquisitionSettings
    {
        /// <summary>
        /// Matches names that cannot be used as directory names: reserved device names, with or
        /// without an extension; names made only of dots; names containing control or
        /// path-forbidden characters; and names starting with a dot.
        /// </summary>
        private static Regex containsInvalidCharacter = new Regex("(^(PRN|AUX|NUL|CON|COM[1-9]|LPT[1-9]|(\\.+)$)(\\..*)?$)|(([\\x00-\\x1f\\\\?*:\"\u200B|/<>\u200C\u200B\u200C\u200B])+)|(^([\\.]+))");

        private int channelCount;
        private int cameraCount;

        public AcquisitionSettings(int frameCount, string position, string settings, List<List<int>> channelSequence, List<List<int>> cameraSequence, List<string> channelNames, List<ImageColor> channelColors, bool view1, bool view2)
        {
            this.Position = position;
            this.Settings = settings;
            this.View1 = view1;
            this.View2 = view2;

            this.Interval = null;
            this.Coordinates = null;
            this.VoxelZ = null;

            if (frameCount <= 0)
            {
                throw new System.ArgumentException("Plane count must be larger or equal to zero.");
            }

            this.FrameCount = frameCount;

            if (channelSequence == null)
            {
                throw new System.ArgumentNullException("channelSequence");
            }

            if (cameraSequence == null)
            {
                throw new System.ArgumentNullException("cameraSequence");
            }

            // The highest camera index plus one is written straight into the backing field. A
            // failed check throws before either sequence is stored.
            if (!ValidateChannelSequence(channelSequence, cameraSequence, out this.cameraCount))
            {
                throw new ArgumentException("Channel sequence is not valid!");
            }

            this.ChannelSequence = channelSequence;
            this.CameraSequence = cameraSequence;

            string validationMessage = ValidateChannelNames(channelNames);
            if (validationMessage != null)
            {
                throw new ArgumentException(validationMessage);
            }

            this.ChannelNames = channelNames;
            // ChannelCount is fixed from this count and is not recomputed if the list is changed
            // later.
            this.channelCount = this.ChannelNames.Count;

            // The names are known to be non-null here, so each color can be paired one-to-one with
            // a channel name.
            if (channelColors.Count != channelNames.Count)
            {
                throw new System.ArgumentException("Channel colors for all channesl must be provided.");
            }

            this.ChannelColors = channelColors;

            // Uses the local start time down to hundredths of a second, so runs started at
            // different moments get different directory names.
            this.Directory = System.DateTime.Now.ToString("yyyyMMdd_HHmmss_ff");
            this.TimePoint = 1;
            this.SetColors = true;
            this.SetAutoscale = true;
            this.ResetScaling = true;
        }

        public int FrameCount { get; }

        public List<List<int>> ChannelSequence { get; }

        public List<List<int>> CameraSequence { get; }

        public List<string> ChannelNames { get; }

        public List<ImageColor> ChannelColors { get; }

        public bool View1 { get; }

        public bool View2 { get; }

        public int CameraCount
        {
            get
            {
                return this.cameraCount;
            }
            private set
            {
                this.cameraCount = value;
            }
        }

        public string Directory { get; set; }

        public string Position { get; set; }

        public string Settings { get; set; }

        public int TimePoint { get; set; }

        public double TimeDelta { get; set; }

        public double? Interval { get; set; }

        public Tuple<double, double, double> Coordinates { get; set; }

        public double? VoxelZ { get; set; }

        public bool SetColors { get; set; }

        public bool ResetScaling { get; set; }

        public bool SetAutoscale { get; set; }

        /// <summary>
        /// Left out of JSON because it only mirrors the count of ChannelNames.
        /// </summary>
        [JsonIgnore]
        public int ChannelCount => this.channelCount;

        /// <summary>
        /// Pairs each step of channelSequence with the step at the same index in cameraSequence.
        /// Each step needs one camera per channel, and a camera may only be 0 or 1. For
        /// cameraSequence [[0],[0,1]], cameraCount ends as 2; if only camera 0 is used it ends as
        /// 1; an empty sequence passes with 0.
        /// </summary>
        public static bool ValidateChannelSequence(List<List<int>> channelSequence, List<List<int>> cameraSequence, out int cameraCount)
        {
            cameraCount = 0;

            var index = 0;
            foreach (var channels in channelSequence)
            {
                var cameras = cameraSequence[index];
                index++;
                if (cameras.Count != channels.Count)
                {
                    return false;
                }

                foreach (var camera in cameras)
                {
                    if (camera != 0 && camera != 1)
                    {
                        return false;
                    }

                    if (camera + 1 > cameraCount)
                    {
                        cameraCount = camera + 1;
                    }
                }
            }

            return true;
        }

        private static List<List<int>> GetDefaultChannelSequence()
        {
            return new List<List<int>>() { new List<int>() { 0 } };
        }

        /// <summary>
        /// Returns null when the names pass, otherwise the message that the constructor throws.
        /// Uniqueness uses the default string comparison, so names that differ only in case count
        /// as distinct.
        /// </summary>
        public string ValidateChannelNames(List<string> channelNames)
        {
            if (channelNames == null)
            {
                return "Channel names is empty.";
            }

            if (channelNames.Distinct().Count() != channelNames.Count)
            {
                return "Channel names must be unique.";
            }

            if (channelNames.Any(s => containsInvalidCharacter.IsMatch(s)))
            {
                return "Channel name can not contain characted not allowed in directory names.";
            }

            return null;
        }
    }
}
