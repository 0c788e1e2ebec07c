/// <summary>
/// Holds two independent boolean flags, both false until set, each read and written only through
/// its own get and set method.
/// </summary>
internal sealed class ToggleFlags
{
    #region fields
    private bool firstFlag;

    private bool secondFlag;
    #endregion

    #region constructors
    public ToggleFlags()
    {
    }
    #endregion

    #region methods
    public bool GetFirstFlag()
    {
        return this.firstFlag;
    }

    public void SetFirstFlag(bool value)
    {
        this.firstFlag = value;
    }

    public bool GetSecondFlag()
    {
        return this.secondFlag;
    }

    public void SetSecondFlag(bool value)
    {
        this.secondFlag = value;
    }
    #endregion
}
