/*
 * Values one content request carries: the target URL and four form fields.
 */
namespace WidgetContentRouter
{
    public interface IRequestMessage
    {
        string URL { get; set; }
        string Mid { get; set; }
        string Sku { get; set; }
        string Cid { get; set; }
        string Pty { get; set; }
    }
}
