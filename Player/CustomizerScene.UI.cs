// Builds scene objects as the Unity player would load them; see Scenes.cs.
// The customizer's UI Toolkit document: CustomizeUI on its PanelRenderer (Assets/UI/Customizer.uxml) and, as its
// child, the Customize screen (CustomizeScreen, from Assets/UI/Customize.uxml) driving the scene's avatar model,
// customizer mode and the stage's turner; SAVE LOOK and BACK return to Home.
using UnityEngine;
using UnityEngine.UIElements;
using VelvoDor.Customization;

public static partial class CustomizerScene
{
    static partial void AddCustomizeUI(AvatarCustomManager manager, AvatarCustomizerMode mode, AvatarPreviewRotator turner)
    {
        var go = new GameObject("CustomizeUI");
        go.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Customizer");
        go.AddComponent<CustomizeUI>();

        var screenGo = new GameObject("Customize");
        screenGo.transform.SetParent(go.transform, false);
        var screen = screenGo.AddComponent<CustomizeScreen>();
        Serialized.Set(screen, "template", VisualTreeAsset.Load("Customize"));
        Serialized.Set(screen, "showsTopBar", false);
        Serialized.Set(screen, "manager", manager);
        Serialized.Set(screen, "mode", mode);
        Serialized.Set(screen, "turner", turner);
    }
}
