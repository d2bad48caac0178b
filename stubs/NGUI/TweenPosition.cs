// Stand-in for the NGUI widget kit's TweenPosition; plain: tweens are not run, the component only keeps its enabled state.
using UnityEngine;

public class TweenPosition : MonoBehaviour
{
}
