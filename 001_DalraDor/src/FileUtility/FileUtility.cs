namespace DalraDor.FileUtility
{
    /// <summary>The game's file helpers; the portrait code imports this namespace and calls none of them.</summary>
    public static class FileUtilityInfo
    {
    }
}
