/*
 * Holds the HTTP verb strings that service calls pass to ApiClient.PerformAsync as the request
 * method.
 */
namespace Solvario.Fivem.Core.Framework.Server.Api
{
    public static class HttpMethod
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string DELETE = "DELETE";
    }
}
