using UnityEngine;

// Spins a drone's rotor group around a chosen local axis, with a spin-up / spin-down.
//
// Driven off DroneRider.IsEngaged with a smoothed 0..1 factor, so the rotors wind up while the drone
// is in use and wind down once it is no longer engaged — rather than snapping between states.
public class DronePropSpin : MonoBehaviour
{
    [Header("Rotors")]
    [Tooltip("The four prop joints. Auto-found (prop_1_jnt .. prop_4_jnt) if left empty.")]
    public Transform[] propJoints;

    [Tooltip("Rotor axis in each joint's local space. Y for this rig.")]
    public Vector3 localSpinAxis = Vector3.up;

    [Tooltip("Full-speed rotation, in degrees per second.")]
    public float spinSpeed = 720f;

    [Tooltip("Diagonal pairs spin opposite ways, like a real quadcopter.")]
    public bool counterRotatePairs = true;

    [Header("Spin up / down")]
    [Tooltip("Seconds for the rotors to reach full speed.")]
    public float spinUpTime = 1.2f;

    [Tooltip("Seconds for the rotors to wind down once the drone is home and empty.")]
    public float spinDownTime = 1.8f;

    [Tooltip("Spin constantly, ignoring whether the drone is in use.")]
    public bool alwaysSpin;

    [Tooltip("Drone this belongs to. Auto-found on this object if left empty.")]
    public DroneRider rider;

    float _speed01;            // current 0..1 fraction of full spin
    float[] _dir;              // per-rotor direction sign

    void Awake()
    {
        if (rider == null) rider = GetComponent<DroneRider>();

        if (propJoints == null || propJoints.Length == 0)
        {
            var all = GetComponentsInChildren<Transform>(true);
            var found = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                string want = "prop_" + (i + 1) + "_jnt";
                foreach (var t in all)
                {
                    // Matches by prefix and skips the `_end` tip bones so the joint itself is
                    // rotated.
                    if (t.name.StartsWith(want) && !t.name.EndsWith("_end"))
                    {
                        found[i] = t;
                        break;
                    }
                }
            }
            // Joints not found stay null and are skipped in Update.
            propJoints = found;
        }

        _dir = new float[propJoints.Length];
        for (int i = 0; i < propJoints.Length; i++)
            _dir[i] = counterRotatePairs && (i % 2 == 1) ? -1f : 1f;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        float target = alwaysSpin || (rider != null && rider.IsEngaged) ? 1f : 0f;

        // Spin up and down at their own configured rates.
        float rate = target > _speed01 ? spinUpTime : spinDownTime;
        // The step is dt/seconds, so 0 to 1 takes spinUpTime going up and spinDownTime going down.
        // The 0.01 floor avoids dividing by zero.
        _speed01 = Mathf.MoveTowards(_speed01, target, dt / Mathf.Max(0.01f, rate));

        // Fully stopped rotors are not touched.
        if (_speed01 <= 0f) return;

        float amount = spinSpeed * _speed01 * dt;
        for (int i = 0; i < propJoints.Length; i++)
        {
            if (propJoints[i] == null) continue;
            propJoints[i].Rotate(localSpinAxis, amount * _dir[i], Space.Self);
        }
    }

    public float Speed01 => _speed01;
}
