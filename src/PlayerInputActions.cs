//------------------------------------------------------------------------------
// The wrapper class Unity generates from the PlayerInputActions input-actions asset
// ("Generate C# Class"), holding only the map the scripts use (CameraControls). The asset is
// built in code here instead of from the .inputactions JSON.
//------------------------------------------------------------------------------
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class @PlayerInputActions : IDisposable
{
    /// <summary>
    /// The constructor creates this asset and the wrapper owns it; after Dispose destroys it,
    /// actions taken from it no longer work.
    /// </summary>
    public InputActionAsset asset { get; }

    public @PlayerInputActions()
    {
        // Built at runtime with CreateInstance rather than loaded, so each wrapper has its own
        // asset and its own action state.
        asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "PlayerInputActions";

        // CameraControls
        var cameraControls = asset.AddActionMap("CameraControls");
        cameraControls.AddAction("MouseZoom", InputActionType.Value, "<Mouse>/scroll", expectedControlLayout: "Vector2");
        // The 1DAxis composite reads dpad down as -1 and dpad up as +1, and 0 when neither is
        // held.
        cameraControls.AddAction("GamepadZoom", InputActionType.Value, expectedControlLayout: "Axis")
            .AddCompositeBinding("1DAxis")
            .With("Negative", "<Gamepad>/dpad/down")
            .With("Positive", "<Gamepad>/dpad/up");

        // The cached fields are looked up by name, so renaming an action above makes
        // throwIfNotFound fail here instead of leaving a null.
        m_CameraControls = asset.FindActionMap("CameraControls", throwIfNotFound: true);
        m_CameraControls_MouseZoom = m_CameraControls.FindAction("MouseZoom", throwIfNotFound: true);
        m_CameraControls_GamepadZoom = m_CameraControls.FindAction("GamepadZoom", throwIfNotFound: true);
    }

    public void Dispose()
    {
        // The actions are disabled first so they stop listening to devices before the asset is
        // destroyed.
        asset.Disable();
        UnityEngine.Object.Destroy(asset);
    }

    public void Enable() => asset.Enable();

    public void Disable() => asset.Disable();

    // CameraControls
    private readonly InputActionMap m_CameraControls;
    private readonly InputAction m_CameraControls_MouseZoom;
    private readonly InputAction m_CameraControls_GamepadZoom;

    /// <summary>
    /// A small view over the wrapper's cached fields, so every copy reads the same actions.
    /// </summary>
    public struct CameraControlsActions
    {
        private @PlayerInputActions m_Wrapper;
        public CameraControlsActions(@PlayerInputActions wrapper) { m_Wrapper = wrapper; }
        public InputAction @MouseZoom => m_Wrapper.m_CameraControls_MouseZoom;
        public InputAction @GamepadZoom => m_Wrapper.m_CameraControls_GamepadZoom;
        public InputActionMap Get() => m_Wrapper.m_CameraControls;
        /// <summary>
        /// Lets this struct be passed wherever an InputActionMap is expected, for example to enable
        /// only this map.
        /// </summary>
        public static implicit operator InputActionMap(CameraControlsActions set) => set.Get();
    }

    /// <summary>
    /// Returns a new view on each access, which is cheap because it holds only the wrapper
    /// reference.
    /// </summary>
    public CameraControlsActions @CameraControls => new CameraControlsActions(this);
}
