// Stand-in for the Input System's gamepad rumble and UnityEngine.Handheld vibration: they hold their state
// (the high-frequency motor's speed, vibration count) and shake nothing.
namespace UnityEngine.InputSystem
{
    public partial class Gamepad
    {
        public float HighFrequencyMotorSpeed { get; private set; }
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) => HighFrequencyMotorSpeed = highFrequency;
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
