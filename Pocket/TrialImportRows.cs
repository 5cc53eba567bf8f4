/*
 * Two MonoBehaviour components, each holding only an integer Slot for the row it sits on.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Pocket
{
    internal sealed class TrialProductRow : MonoBehaviour
    {
        internal int Slot;
    }

    internal sealed class TrialImportRow : MonoBehaviour
    {
        internal int Slot;
    }
}
