/*
 * Three-valued enum with explicit numbers; zero, the default value, is Unavailable.
 */
namespace Wing.Platform;

public enum CtrlState
{
    Unavailable = 0,
    NextLogin = 1,
    Active = 2,
}
