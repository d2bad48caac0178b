using System;

/// <summary>
/// Holds login and port settings serialised as a single comma-separated string of user ID,
/// keep-logged-in flag and port.
/// </summary>
public class PriviNexConfig
{
    public delegate void VoidDelegate();
    public VoidDelegate onKeepLoggedInChanged;

    int lastlyUsedPortNumberForBuildTogether = 6190;
    public int LastlyUsedPortNumberForBuildTogether
    {
        get { return lastlyUsedPortNumberForBuildTogether; }
        set
        {
            lastlyUsedPortNumberForBuildTogether = value;
        }
    }

    private string userId;
    public string UserId
    {
        get { return userId; }
        set
        {
            userId = value;
        }
    }

    private bool isKeepLoggedIn;
    public bool IsKeepLoggedIn
    {
        get { return isKeepLoggedIn; }
        set
        {
            if (value == isKeepLoggedIn)
            {
                return;
            }
            isKeepLoggedIn = value;
            if (onKeepLoggedInChanged != null)
            {
                onKeepLoggedInChanged();
            }
        }
    }

    public PriviNexConfig()
    {
        userId = "";
        isKeepLoggedIn = false;
    }

    /// <summary>
    /// Empty input or a field count other than three leaves the defaults; a bad flag or port still
    /// throws from Parse.
    /// </summary>
    public PriviNexConfig(string contents)
        : this()
    {
        if (string.IsNullOrEmpty(contents))
        {
            return;
        }
        string[] elements = contents.Split(new char[] { ',' });
        if (elements.Length != 3)
        {
            return;
        }
        this.userId = elements[0];
        this.isKeepLoggedIn = bool.Parse(elements[1]);
        this.lastlyUsedPortNumberForBuildTogether = int.Parse(elements[2]);
    }

    public override string ToString()
    {
        // A user ID containing a comma produces four fields, which the parsing constructor then
        // rejects.
        return UserId + "," + IsKeepLoggedIn.ToString() + "," + LastlyUsedPortNumberForBuildTogether.ToString();
    }
}
