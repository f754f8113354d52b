/*
 * Four HTTP verbs with get as the zero default; post is 1 here but 2 in enumHttpMethod.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace LORDALIX.HTTP
{
    public enum eHttpMethod
    {
        get,
        post,
        put,
        delete
    }

}
