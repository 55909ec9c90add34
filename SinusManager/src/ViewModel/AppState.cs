using OpenWithSingleInstance;
using SinusManager.Model;
using SinusManager.View;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SinusManager.ViewModel
{
    public enum AppState
    {
        /// <summary>
        /// STARTINGUP is first, so a fresh state value begins at startup.
        /// </summary>
        STARTINGUP, STARTPAGE, MAINPAGE
    }

    /// <summary>
    /// Reflects the current communications state between protocol and device
    /// OPENED = port opened, but no device on it identified
    /// IDENTIFIED = port opened and device interface (eg. G2, Optimal) responded with identification
    /// </summary>
    public enum ComState
    {
        /// <summary>
        /// NULL is last here, unlike other enums, so the default is OPENED, not NULL.
        /// </summary>
        OPENED, IDENTIFIED, NONE, NULL
    }

    /// <summary>
    /// Used to access current state
    /// </summary>
    public enum InverterType
    {
        /// <summary>
        /// G2 is the default value; NULL must be set explicitly to mean no inverter.
        /// </summary>
        G2, OPTIMAL, NULL
    }

    /// <summary>
    /// Used in binding
    /// </summary>
    public enum StartState
    {
        START, SETTINGS
    }

    public enum WizardInstallationOption
    {
        /// <summary>
        /// NULL is first, so no installation option is selected by default.
        /// </summary>
        NULL, COP, DSP, GUI
    }
    public enum WizardPage
    {
        START, BEGININSTALL, INSTALLING, FINISHED, ERROR
    }
    public enum G2WizardPages
    {
        /// <summary>
        /// SUCCESS and FAIL are the two ending pages after the programming steps.
        /// </summary>
        START, DETECTRESET, COPRESET, DSPRESET, PROGRAMCOP, PROGRAMDSP, SUCCESS, FAIL
    }
}
