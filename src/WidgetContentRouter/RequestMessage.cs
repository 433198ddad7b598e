/*
 * Plain holder implementing the request contract, where each property reads and writes its own
 * backing field; the router casts incoming requests to this class.
 */
namespace WidgetContentRouter
{
    public class RequestMessage : IRequestMessage
    {
        /// <summary>
        /// Using the property accessor to return/set our local saved values.
        /// </summary>
        public string URL { get { return m_szURL; } set { m_szURL = value; } }
        public string Mid { get { return m_szMid; } set { m_szMid = value; } }
        public string Sku { get { return m_szSku; } set { m_szSku = value; } }
        public string Cid { get { return m_szCid; } set { m_szCid = value; } }
        public string Pty { get { return m_szPty; } set { m_szPty = value; } }

        /// <summary>
        /// Subclasses and code in the same assembly can reach these fields directly, bypassing the
        /// properties.
        /// </summary>
        protected internal string m_szURL;
        protected internal string m_szMid;
        protected internal string m_szSku;
        protected internal string m_szCid;
        protected internal string m_szPty;
    }
}
