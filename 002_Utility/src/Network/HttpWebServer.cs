/*
 * Declares a void callback type that takes one HttpRequestArgs argument.
 */
namespace BelroMex.Network
{
    public delegate void ProcessRequest(HttpRequestArgs args);
}
