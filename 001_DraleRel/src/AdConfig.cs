namespace DraleRel
{
    /// <summary>
    /// Holds no members.
    /// </summary>
    public sealed class AdConfig
    {

    }
}
