/*
 * Names the states an update process can report; Idle is the default zero value.
 */
namespace AppUpdates;

public enum UpdateState
{
    Idle,
    Checking,
    Downloading,
    Current,
    Ready,
    Waiting,
    Countdown,
    Installing,
    Manual,
    Error,
}
