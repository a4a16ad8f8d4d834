using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Plugin.Systems.Input;

internal static unsafe partial class VirtualInput
{
    // A delegate field, so the safe part can hook and unhook the same handler.
    private static readonly InputDeviceCommandDelegate AnswerCommand = Answer;

    /// <summary>
    /// Answers what the Input System asks of the two virtual devices, which no native device stands
    /// behind: they are enabled and run in the background, so VR buttons still count while the
    /// game window is not focused (e.g. the SteamVR dashboard is up). Other devices and other
    /// commands are left to the system (null).
    /// </summary>
    private static long? Answer(InputDevice Device, InputDeviceCommand* Command)
    {
        if (Device == null || (Device != Kb && Device != Ms)) return null;
        if (Command->type == QueryEnabledStateCommand.Type)
        {
            ((QueryEnabledStateCommand*)Command)->isEnabled = true;
            return InputDeviceCommand.GenericSuccess;
        }
        if (Command->type == QueryCanRunInBackground.Type)
        {
            ((QueryCanRunInBackground*)Command)->canRunInBackground = true;
            return InputDeviceCommand.GenericSuccess;
        }
        return null;
    }
}
