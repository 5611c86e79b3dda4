// Stand-in for TMPro.TextMeshProUGUI: a UI text component holding its text, font size and colour.
using UnityEngine;

namespace TMPro
{
    public partial class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public float fontSize = 36f;
        public Color color = Color.white;
    }
}
