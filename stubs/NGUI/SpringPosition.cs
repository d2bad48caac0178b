// Stand-in for the NGUI widget kit's SpringPosition; plain: springs are not run, the component only keeps its enabled state.
using UnityEngine;

public class SpringPosition : MonoBehaviour
{
}
