// Stand-in for DralaLio's screen dimmer (DralaLio.Common.Dimmer): holds the screen's brightness.
using UnityEngine;

namespace DralaLio.Common
{
    public class Dimmer : MonoBehaviour
    {
        public float brightness = 1f;
    }
}
