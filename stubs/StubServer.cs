// Stand-in for the two servers that can't be had here: the update host
// (http://updates.example/l2/, read by Updater) and the SOAP upload service
// (http://updates.example/sysavio/, called by UploadService.Uploader).
// Run as: mono stubserver.exe PORT FOLDER, and start sysavio with
// http_proxy=http://127.0.0.1:PORT so both URLs reach it unchanged.
// GET /l2/NAME answers FOLDER/l2/NAME; POST /sysavio/ takes a SOAP-RPC call,
// appends one line per submitted row to FOLDER/uploads.txt and answers it.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace sysavio.Stubs
{
    public class StubServer
    {
        static string folder;

        static void Main(string[] args)
        {
            folder = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("stand-in listening on port " + args[0] + ", serving " + folder);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    Console.WriteLine(ctx.Request.HttpMethod + " " + path);
                    if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/l2/"))
                        ServeFile(ctx, Path.Combine(Path.Combine(folder, "l2"), path.Substring(4)));
                    else if (ctx.Request.HttpMethod == "POST" && path == "/sysavio/")
                        Upload(ctx);
                    else
                        ctx.Response.StatusCode = 404;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        static void ServeFile(HttpListenerContext ctx, string file)
        {
            if (!File.Exists(file))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(file);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        // The call is the Body's first element; a string argument is its text, a string[]
        // argument an href to a soapenc:Array of Item elements elsewhere in the Body.
        static void Upload(HttpListenerContext ctx)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ctx.Request.InputStream);
            XmlElement body = (XmlElement)doc.DocumentElement.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
            XmlElement call = (XmlElement)body.SelectSingleNode("*");
            string submitter = null;
            ArrayList columns = new ArrayList();
            foreach (XmlNode arg in call.SelectNodes("*"))
            {
                string href = ((XmlElement)arg).GetAttribute("href");
                if (href == "")
                {
                    submitter = arg.InnerText;
                    continue;
                }
                XmlElement array = (XmlElement)body.SelectSingleNode("*[@id='" + href.Substring(1) + "']");
                ArrayList items = new ArrayList();
                foreach (XmlNode item in array.SelectNodes("*"))
                    items.Add(item.InnerText);
                columns.Add(items);
            }

            int rows = columns.Count > 0 ? ((ArrayList)columns[0]).Count : 1;
            StringBuilder lines = new StringBuilder();
            for (int i = 0; i < rows; i++)
            {
                lines.Append(call.LocalName + "\t" + submitter);
                foreach (ArrayList column in columns)
                    lines.Append("\t" + column[i]);
                lines.Append("\n");
            }
            File.AppendAllText(Path.Combine(folder, "uploads.txt"), lines.ToString());

            string reply;
            if (call.LocalName == "hello")
                reply = "Hello, " + submitter + "!";
            else
                reply = "Received " + rows + " " + (call.LocalName == "mobloc" ? "mob locations" : call.LocalName == "itemdrop" ? "item drops" : "item links") + " from " + submitter;

            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\""
                + " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:tns=\"urn:UploadService\""
                + " soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Body>"
                + "<tns:" + call.LocalName + "Response><return xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(reply)
                + "</return></tns:" + call.LocalName + "Response></soap:Body></soap:Envelope>";
            byte[] data = Encoding.UTF8.GetBytes(xml);
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
