// Stand-in for the Input System's gamepad rumble and UnityEngine.Handheld vibration: they hold
// the vibration count and shake nothing.
namespace UnityEngine.InputSystem
{
    public partial class Gamepad
    {
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
        public void ResetHaptics() => SetMotorSpeeds(0f, 0f);
    }
}
namespace UnityEngine
{
    public static partial class Handheld
    {
        public static int VibrationCount { get; private set; }
        public static void Vibrate() => VibrationCount++;
    }
}
