using System;
using System.Collections.Generic;
using System.ServiceModel.Web;


namespace StockWCR
{
    public interface IResponseMessage
    {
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

}
