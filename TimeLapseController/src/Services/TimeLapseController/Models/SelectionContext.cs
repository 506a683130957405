/*
 * Holds the selected settings-profile index and channel index as change-tracked properties, and
 * can copy itself along with its modification version.
 */
namespace TimeLapseController.Services.TimeLapseController.Models;

using SoftwareCommon.Models.Core;
using System;

public class SelectionContext : ModifiableObject, ICloneable
{
    /// <summary>
    /// Both selections start at -1.
    /// </summary>
    private int _selectedSettingsProfile = -1;
    private int _selectedChannel = -1;

    public int SelectedSettingsProfile
    {
        get => this.GetProperty(ref this._selectedSettingsProfile);
        set => this.SetProperty(ref this._selectedSettingsProfile, value);
    }

    public int SelectedChannel
    {
        get => this.GetProperty(ref this._selectedChannel);
        set => this.SetProperty(ref this._selectedChannel, value);
    }

    /// <summary>
    /// ModifiedVersion is copied as well, so the clone reports the same version as the source.
    /// </summary>
    public object Clone()
    {
        return new SelectionContext
        {
            SelectedSettingsProfile = this.SelectedSettingsProfile,
            SelectedChannel         = this.SelectedChannel,
            ModifiedVersion         = this.ModifiedVersion
        };
    }
}
