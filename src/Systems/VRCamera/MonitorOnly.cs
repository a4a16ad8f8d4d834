/*
 * An empty component with no fields or methods, so it adds no behaviour of its own.
 */
using UnityEngine;

namespace Plugin.Systems.VRCamera;

internal sealed class MonitorOnly : MonoBehaviour
{
}
