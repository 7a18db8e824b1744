// Stand-in for CrazyMinnow.SALSA.Salsa's audio source (the voice its lip sync follows), as used by src/AvaVoice.cs.
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public partial class Salsa
    {
        public AudioSource audioSrc;
    }
}
