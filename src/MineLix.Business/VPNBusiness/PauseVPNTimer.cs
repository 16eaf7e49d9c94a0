/*
 * Lists the VPN pause lengths as integer values, with manual as zero.
 */
namespace MineLix.Business
{
    public enum PauseVPNTimer
    {
        /// <summary>
        /// Zero is this enum's default value.
        /// </summary>
        MANUAL = 0,
        MINUTES_5 = 1,
        MINUTES_10 = 2,
        MINUTES_15 = 3,
        MINUTES_20 = 4,
        MINUTES_30 = 5,
        MINUTES_60 = 6,
    }

}
