using UnityEngine;

/// <summary>
/// Tooltip for the viewport controls button.
/// </summary>
public class Viewport_ViewportControl : MonoBehaviour
{
    /// <summary>
    /// show tooltip
    /// </summary>
    /// <param name="isShow">is show</param>
    private void OnTooltip(bool isShow)
    {
        if (isShow == true)
        {
            UITooltip.Show("Viewport controls");
        }
    }
}
