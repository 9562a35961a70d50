// Stand-in for Ricimi's popup (Ricimi.Popup): Open() shows the popup, Close() destroys it.
using UnityEngine;

namespace Ricimi
{
    public class Popup : MonoBehaviour
    {
        public void Open() { gameObject.SetActive(true); }
        public void Close() { Destroy(gameObject); }
    }
}
