namespace JalbeRix
{
    /// <summary>
    /// HTTP请求结果
    /// </summary>
    public enum HTTP_RES
    {
        SUCCESS,
        NETWORK_ERROR,
        HTTP_ERROR,
    }
}
