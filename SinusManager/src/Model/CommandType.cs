/*
 * Lists the kinds of command. The default value is NULL, the first member, which equals zero.
 */
using SinusManager.ViewModel;

namespace SinusManager.Model
{
    public enum CommandType
    {
        NULL, START, STOP, TUNE, CALIBRATION, OTHER
    }
}
