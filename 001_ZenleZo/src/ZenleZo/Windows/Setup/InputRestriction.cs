namespace ZenleZo.Windows.Setup
{
    /// <summary>What an input accepts (Input.MatchesRestriction).</summary>
    public enum InputRestriction
    {
        None,
        AlphaNumeric,
        AlphaNumericList,
        Numeric,
        NumericList,
        Guid,
    }
}
