// Stand-in for the NGUI widget kit's UIWidgetContainer; plain: the common base of the kit's widget behaviours.
using UnityEngine;

public class UIWidgetContainer : MonoBehaviour
{
}
