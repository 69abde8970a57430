namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// How the port for an active mode data connection is chosen.
    /// </summary>
    public enum ActiveModePort : int
    {
        /// <summary>
        /// Values are explicit so that stored or configured numbers keep their meaning if members
        /// are reordered.
        /// </summary>
        RandomPort = 0,
        PortRange = 1,
        SpecificPort = 2,
    }
}
