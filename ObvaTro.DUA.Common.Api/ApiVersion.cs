namespace ObvaTro.DUA.Common.Api
{
    /// <summary>
    /// Selects the data representation format used when reading or writing records.
    /// </summary>
    public enum ApiVersion
    {
        V1,

        V2
    }
}
