namespace ObvaTro.DUA.Common.Api
{
    /// <summary>
    /// Versions of the backend REST API.
    /// </summary>
    public enum ApiVersion
    {
        V1,

        V2
    }
}
