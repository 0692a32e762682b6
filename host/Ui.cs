using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Makes the UI objects that scenes and prefabs are built from. A scene's page is built under an
/// inactive root, so that every serialized value is set before Awake, as when the engine loads a
/// scene; a prefab is kept out of the frame loop and only its clones run.
/// </summary>
public static class Ui
{
    public static GameObject Object(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<RectTransform>();
        if (parent != null)
            go.transform.SetParent(parent, false);
        return go;
    }

    // A root that stays inactive until Activate, so that its components wake up with their values.
    public static GameObject InactiveRoot(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<RectTransform>();
        if (parent != null)
            go.transform.SetParent(parent, false);
        return go;
    }

    public static GameObject Prefab(string name)
    {
        GameObject prefab = EngineHost.CreatePrefab(name);
        prefab.AddComponent<RectTransform>();
        return prefab;
    }

    public static Text Text(string name, Transform parent, string text = "")
    {
        Text label = Object(name, parent).AddComponent<Text>();
        label.text = text;
        return label;
    }

    public static Image Image(string name, Transform parent)
    {
        return Object(name, parent).AddComponent<Image>();
    }

    // A button with its image and, when a label is given, a child Text.
    public static Button Button(string name, Transform parent, string label = null)
    {
        GameObject go = Object(name, parent);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        if (label != null)
            Text("Text", go.transform, label);
        return button;
    }

    public static Canvas Canvas(string name)
    {
        return Object(name, null).AddComponent<Canvas>();
    }

    // With the input module that moves the selection and submits with the pad or the keyboard.
    public static EventSystem EventSystem()
    {
        EventSystem eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
        eventSystem.gameObject.AddComponent<Rewired.Integration.UnityUI.RewiredStandaloneInputModule>();
        return eventSystem;
    }
}
