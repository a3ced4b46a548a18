/*
 * Three results of an unlock attempt: success, wrong PIN, error.
 */
namespace TelriLio.Technician;

public enum UnlockOutcome
{
    Ok = 0,
    WrongPin = 1,
    Error = 2,
}
