using System.CodeDom.Compiler;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace sysavio.UploadService
{
    [GeneratedCode("System.Web.Services", "2.0.50727.1433")]
    public delegate void helloCompletedEventHandler(object sender, helloCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "2.0.50727.1433")]
    public delegate void moblocCompletedEventHandler(object sender, moblocCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "2.0.50727.1433")]
    public delegate void itemdropCompletedEventHandler(object sender, itemdropCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "2.0.50727.1433")]
    public delegate void itemlinkCompletedEventHandler(object sender, itemlinkCompletedEventArgs e);
}
