/*
 * Stand-in for the workflow host's SDK: the host's settings profile, which the mail components
 * receive but do not read.
 */
namespace CECommon.Settings;

/// <summary>The host's settings profile handed to an activity.</summary>
public class SettingsProfile
{
}
