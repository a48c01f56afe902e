/// <summary>How strong one haptic pulse is: a selection tick, a light or a medium impact.</summary>
public enum HapticImpact
{
    Selection,
    Light,
    Medium,
}
