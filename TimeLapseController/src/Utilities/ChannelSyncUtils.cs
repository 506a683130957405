namespace TimeLapseController.Utilities;

public static class ChannelSyncUtils
{
    /// <summary>
    /// True when the channel can reuse the device settings of the nearest earlier enabled channel.
    /// That holds when no earlier channel is enabled or when all settings match.
    /// </summary>
    public static bool IsChannelAcquiredWithPrevious(int channelIndex, List<bool> channelsEnabled,
        List<List<string>> channelsDeviceSettings)
    {
        if (channelIndex >= channelsEnabled.Count)
            throw new ArgumentOutOfRangeException(nameof(channelIndex));

        // Only if previous channel was is acquired, we can use its device settings.
        var iPrev = -1;
        for (var i = 0; i < channelIndex; i++)
        {
            if (channelsEnabled[i])
                iPrev = i;
        }
        if (iPrev == -1)
            return true;

        // Check whether all device settings are the same.
        for (var i = 0; i < channelsDeviceSettings[0].Count; i++)
        {
            // Compares only as many entries as channel 0 has, so every channel's list needs at
            // least that many.
            if (channelsDeviceSettings[channelIndex][i] != channelsDeviceSettings[iPrev][i])
                return false;
        }

        return true;
    }
}
