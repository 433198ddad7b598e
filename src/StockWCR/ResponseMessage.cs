/*
 * Describes a parsed content reply as an interface of settable text, link, logo, URL-list and hash
 * properties, and a class that implements each one as an auto-property.
 */
using System;
using System.Collections.Generic;


namespace StockWCR
{
    public interface IResponseMessage
    {
        /// <summary>
        /// WCR_Mgr passes Logo1 to a Uri constructor to download the logo, so it must be an
        /// absolute URL there.
        /// </summary>
        String Logo1 { get; set; }
        String Logo2 { get; set; }
        String String1 { get; set; }
        String String2 { get; set; }
        String String3 { get; set; }
        String Link1 { get; set; }
        String Link2 { get; set; }
        List<String> Urls { get; set; }
        String Hash { get; set; }
    };

    /// <summary>
    /// The content router's answer, read from its JSON: each property is a JSON key.
    /// </summary>
    public class ResponseMessage : IResponseMessage
    {
        public String Logo1 { get; set; }
        public String Logo2 { get; set; }
        public String String1 { get; set; }
        public String String2 { get; set; }
        public String String3 { get; set; }
        public String Link1 { get; set; }
        public String Link2 { get; set; }
        /// <summary>
        /// WCR_Mgr reads this list by position: index 0, 1 and 2 become the quotes, chart and
        /// symbol server URLs, so a list shorter than three entries fails there.
        /// </summary>
        public List<String> Urls { get; set; }
        public String Hash { get; set; }
    }

}
