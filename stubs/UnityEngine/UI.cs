/*
 * Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.Events) and for TextMesh Pro
 * (TMPro), as data only: nothing is drawn. A button's onClick keeps its listeners and Invoke calls
 * them, as a click does.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public struct Navigation
    {
        /// <summary>
        /// Only two modes exist here and Automatic is 1, while Unity's enum has five with Automatic
        /// as 3, so the names match but the numbers do not.
        /// </summary>
        public enum Mode { None, Automatic }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }

        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Left, Center }

    public sealed class TMP_FontAsset : Object { }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool extraPadding { get; set; }
    }
}
