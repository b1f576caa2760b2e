// Stand-in for the floating-text asset the game uses: DynamicTextData is its style asset (empty
// here) and DynamicTextManager.CreateText puts an object showing the text at a position, which is
// destroyed after a short life.
using TMPro;
using UnityEngine;

public class DynamicTextData : ScriptableObject
{
}

public static class DynamicTextManager
{
    public static float lifetime = 1f;

    public static GameObject CreateText(Vector3 position, string text, DynamicTextData data)
    {
        var go = new GameObject("DynamicText");
        go.transform.position = position;
        go.AddComponent<TextMeshPro>().text = text;
        Object.Destroy(go, lifetime);
        return go;
    }
}
