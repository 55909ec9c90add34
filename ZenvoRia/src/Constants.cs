/*
 * Enumerations that name number display formats, monitor states, flash stages and jobs, control
 * modes and command codes; the Commands members carry explicit integer values, while the other
 * enums number their members from zero in declaration order.
 */
namespace ZenvoRia
{
    public enum NumberFormat
    {
        DECIMAL, HEX, BIN, HEX8, BIN8, TIME, ASCII, APP_TYPE
    }
    public enum MonitorStatus
    {
        STOPPED,
        STARTED,
        PAUSED
    }
    public enum G3FlashState
    {
        FLASHSTATE_PREPARING,
        FLASHSTATE_COP,
        FLASHSTATE_DSP,
        FLASHSTATE_GUI
    }
    public enum SmartFlashJobs
    {
        ONLY_COP,
        ONLY_DSP,
        BOTH_COP_AND_DSP
    }
    public enum ControlMode
    {
        FREQUE,
        PIREG,
        TORQUE,
        SPEED
    }
    public enum Commands
    {
        DigitalSetpoint = 0x0101,
        EraseElogg = 0x0800
    }
}
