/*
 * Choice between an ordinary encoded submission and a multipart post.
 */
namespace JalroVan.Web
{
    public enum WebFormEncodingType
    {
        Application = 0,
        Multipart = 1
    }
}
