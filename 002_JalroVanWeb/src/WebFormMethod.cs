/*
 * HTTP method a form is sent with when it is not multipart.
 */
namespace JalroVan.Web
{
    public enum WebFormMethod
    {
        Get = 0,
        Post = 1
    }
}
