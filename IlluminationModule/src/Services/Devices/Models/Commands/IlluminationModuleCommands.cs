/*
 * Answers a get request for a named illumination setting and defines the JSON responses sent back.
 * The command looks the name up in the device's IlluminationSettings. A miss yields a response
 * that carries only an error message, and a hit yields one built from that setting. Constructors
 * that read user settings copy fields while holding the settings' ObjectLock, so each response is
 * a consistent snapshot.
 */
using System.Collections.Generic;
using System.Threading;
using IlluminationModule.Models;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class IlluminationGetCommand : BaseCommand<IlluminationModuleDevice>
    {
        [JsonRequired]
        public string Name { get; set; }
        
        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            var setting = source.IlluminationSettings.GetItem(Name);

            // A missing setting is reported inside the response instead of being thrown, so the
            // caller still gets a reply.
            if (setting == null)
            {
                return new IlluminationGetResponse($"Illumination settings '{Name}' does not exist.");
            }

            return new IlluminationGetResponse(setting);
        }
    }

    class PositionAlignmentGetResponse : BaseResponse
    {
        public PositionAlignmentGetResponse(PositionAlignmentUserSettings settings)
            : base(null)
        {
            // Holding the settings' own lock keeps Name, TranslationZ and Enable from mixing
            // values of two different updates.
            lock (settings.ObjectLock)
            {
                this.Name = settings.Name;
                this.TranslationZ = settings.TranslationZ;
                this.Enable = settings.Enable;
            }
        }

        [JsonRequired]
        public string Name { get; }

        [JsonRequired]
        public double TranslationZ { get; }

        [JsonRequired]
        public bool Enable { get; }
    }

    class OffsetsBaseGetResponse : BaseResponse
    {
        public OffsetsBaseGetResponse(List<OffsetsBase> offsetsBase)
            : base(null)
        {
            // Stores the given list itself, so changes to that list before serialization show up
            // in the response.
            OffsetsBase = offsetsBase;
        }

        [JsonRequired]
        public List<OffsetsBase> OffsetsBase { get; }
    }

    class IlluminationGetResponse : BaseResponse
    {
        public IlluminationGetResponse(string name,
            double translationX,
            double rotationX,
            double translationY,
            double translationZ,
            double rotationZ)
                : base(null)
        {
            Name = name;
            TranslationX = translationX;
            RotationX = rotationX;
            TranslationY = translationY;
            TranslationZ = translationZ;
            RotationZ = rotationZ;
        }

        public IlluminationGetResponse(IlluminationUserSettings settings)
            : base(null)
        {
            lock (settings.ObjectLock)
            {
                Name = settings.Name;
                TranslationX = settings.TranslationX;
                RotationX = settings.RotationX;
                TranslationY = settings.TranslationY;
                TranslationZ = settings.TranslationZ;
                RotationZ = settings.RotationZ;
            }
        }

        /// <summary>
        /// On this path every value stays at its default: Name is null and the five doubles are 0.
        /// </summary>
        public IlluminationGetResponse(string errorMessage)
            : base(errorMessage)
        {
        }

        /// <summary>
        /// AllowNull lets an error response serialize with a null Name, while the doubles are value
        /// types and are still written as 0.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string Name { get; }

        [JsonRequired]
        public double TranslationX { get; }

        [JsonRequired]
        public double RotationX { get; }

        [JsonRequired]
        public double TranslationY { get; }

        [JsonRequired]
        public double TranslationZ { get; }

        [JsonRequired]
        public double RotationZ { get; }
    }
}
