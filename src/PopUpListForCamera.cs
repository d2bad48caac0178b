/*
 * Supplies tooltip text for eight camera-view entries of a popup list. Each class has one
 * OnTooltip handler that, when called with true, passes its fixed label to UITooltip.Show. The
 * classes share no state and differ only in that label, so adding a view means adding another
 * class of the same shape.
 */
using UnityEngine;

public class PopUpListForCamera_Back : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        // Only the show event is handled; a false call returns without touching UITooltip.
        if (isShow)
        {
            UITooltip.Show("Back view");
        }
    }
}

public class PopUpListForCamera_Bottom : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Top view");
        }
    }
}

public class PopUpListForCamera_Free : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Free view");
        }
    }
}

public class PopUpListForCamera_Front : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Front view");
        }
    }
}

public class PopUpListForCamera_Left : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Left view");
        }
    }
}

public class PopUpListForCamera_Orthogonal : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Orthogonal view");
        }
    }
}

public class PopUpListForCamera_Right : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Right view");
        }
    }
}

public class PopUpListForCamera_Top : MonoBehaviour {
    private void OnTooltip(bool isShow) {
        if (isShow)
        {
            UITooltip.Show("Bottom view");
        }
    }
}
