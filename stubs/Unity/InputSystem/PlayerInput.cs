// Stand-in for UnityEngine.InputSystem.PlayerInput (+ InputValue, PlayerNotifications) and
// UnityEngine.InputSystem.Users.InputUser: a PlayerInput enables its actions while live, pairs devices with
// its user, and reports its actions as "On<Action>" messages with an InputValue (Send/Broadcast Messages).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.Users;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications { SendMessages, BroadcastMessages }

    public partial class InputValue
    {
        readonly object m_Value;
        internal InputValue(object value) { m_Value = value; }

        /// <summary>
        /// This stub converts between value types, so a float read as Vector2 gives (f, 0), and an
        /// unhandled type gives default. Unity throws InvalidOperationException when TValue doesn't
        /// match the value type of the bound control.
        /// </summary>
        public TValue Get<TValue>() where TValue : struct => InputValueConvert.To<TValue>(m_Value);
    }

    public partial class PlayerInput : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] string m_DefaultActionMap;
        [SerializeField] PlayerNotifications m_NotificationBehavior = PlayerNotifications.SendMessages;

        InputActionAsset m_Hooked;
        InputUser m_User;
        bool m_Live;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value) return;
                bool live = m_Live;
                if (live) Deactivate();
                m_Actions = value;
                if (live) Activate();
            }
        }

        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }
        public InputActionMap currentActionMap { get; private set; }
        public string currentControlScheme { get; private set; }
        public InputUser user => m_User;

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            Activate();
        }

        internal override void OnEngineDisable()
        {
            Deactivate();
            base.OnEngineDisable();
        }

        // A copy takes the configuration, not the live hooks, user or map of the original.
        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            base.CopyStateFrom(source, remap);
            m_Hooked = null;
            m_Live = false;
            m_User = default;
            currentActionMap = null;
            currentControlScheme = null;
        }

        void Activate()
        {
            m_Live = true;
            InputSystem.EnsureInitialized();
            if (!m_User.valid)
            {
                foreach (var d in InputSystem.devices) m_User = InputUser.PerformPairingWithDevice(d, m_User);
                if (!m_User.valid) m_User = InputUser.CreateUser();
            }
            if (m_Actions == null) return;

            if (currentControlScheme == null && m_Actions.controlSchemes.Count > 0)
            {
                var scheme = m_Actions.controlSchemes.FirstOrDefault(s => InputSystem.devices.Any(s.SupportsDevice));
                currentControlScheme = scheme.name;
            }

            m_Hooked = m_Actions;
            m_Hooked.actionTriggeredInternal += OnTriggered;
            currentActionMap ??= string.IsNullOrEmpty(m_DefaultActionMap) ? null : m_Actions.FindActionMap(m_DefaultActionMap);
            if (currentActionMap != null) currentActionMap.Enable();
            else m_Actions.Enable();
        }

        void Deactivate()
        {
            m_Live = false;
            if (m_Hooked == null) return;
            m_Hooked.actionTriggeredInternal -= OnTriggered;
            if (currentActionMap != null) currentActionMap.Disable();
            else m_Hooked.Disable();
            m_Hooked = null;
        }

        // Switches to the named scheme and pairs just the given devices with the user.
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (m_Actions == null) throw new InvalidOperationException("PlayerInput has no actions");
            var scheme = m_Actions.controlSchemes.FirstOrDefault(s => s.name == controlScheme);
            if (scheme.name == null) throw new ArgumentException($"No control scheme '{controlScheme}' in '{m_Actions.name}'", nameof(controlScheme));
            if (m_User.valid) m_User.UnpairDevices();
            foreach (var d in devices ?? Array.Empty<InputDevice>()) m_User = InputUser.PerformPairingWithDevice(d, m_User);
            currentControlScheme = scheme.name;
            return true;
        }

        void OnTriggered(InputAction.CallbackContext ctx)
        {
            if (currentActionMap != null && ctx.action.actionMap != currentActionMap) return;
            if (m_NotificationBehavior != PlayerNotifications.SendMessages && m_NotificationBehavior != PlayerNotifications.BroadcastMessages)
                return;
            // Performed always reports; a value returning to rest reports too, so a stick released
            // reads zero.
            bool send = ctx.performed || (ctx.canceled && ctx.action.type != InputActionType.Button);
            if (!send) return;
            string message = "On" + MessageName(ctx.action.name);
            var value = new InputValue(ctx.canceled ? null : ctx.ReadValueAsObject());
            if (m_NotificationBehavior == PlayerNotifications.SendMessages)
                gameObject.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
            else
                gameObject.BroadcastMessage(message, value, SendMessageOptions.DontRequireReceiver);
        }

        static string MessageName(string actionName)
        {
            var sb = new StringBuilder();
            bool upper = true;
            foreach (char c in actionName ?? "")
            {
                if (!char.IsLetterOrDigit(c) && c != '_') { upper = true; continue; }
                sb.Append(upper ? char.ToUpperInvariant(c) : c);
                upper = false;
            }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Users
{
    public enum InputUserPairingOptions { None = 0, UnpairCurrentDevicesFromUser = 8 }

    // A user and the devices paired with it; a default InputUser is not valid.
    public partial struct InputUser : IEquatable<InputUser>
    {
        static readonly Dictionary<uint, List<InputDevice>> s_Users = new Dictionary<uint, List<InputDevice>>();
        static uint s_NextId = 1;

        readonly uint m_Id;
        InputUser(uint id) { m_Id = id; }

        public bool valid => m_Id != 0 && s_Users.ContainsKey(m_Id);
        public IReadOnlyList<InputDevice> pairedDevices => valid ? s_Users[m_Id] : (IReadOnlyList<InputDevice>)Array.Empty<InputDevice>();

        internal static InputUser CreateUser()
        {
            var u = new InputUser(s_NextId++);
            s_Users[u.m_Id] = new List<InputDevice>();
            return u;
        }

        public static InputUser PerformPairingWithDevice(InputDevice device, InputUser user = default,
            InputUserPairingOptions options = InputUserPairingOptions.None)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!user.valid) user = CreateUser();
            var list = s_Users[user.m_Id];
            if ((options & InputUserPairingOptions.UnpairCurrentDevicesFromUser) != 0) list.Clear();
            if (!list.Contains(device)) list.Add(device);
            return user;
        }

        public void UnpairDevices() { if (valid) s_Users[m_Id].Clear(); }

        internal static void ResetState() { s_Users.Clear(); }

        public bool Equals(InputUser other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is InputUser u && Equals(u);
        public override int GetHashCode() => (int)m_Id;
        public override string ToString() => valid ? "User #" + m_Id : "<Invalid>";
    }
}
