// Stand-in for Strobotnik.Klattersynth.Speech: the speech synthesiser component a TTS voice holds.
using UnityEngine;

namespace Strobotnik.Klattersynth
{
    public partial class Speech : MonoBehaviour
    {
    }
}
