namespace PelsaNix.Common
{
    /// <summary>
    /// Helpers shared by the REST client; imported with "using static".
    /// </summary>
    public static class CommonClass
    {
    }
}
