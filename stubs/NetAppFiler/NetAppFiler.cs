// Stand-in NetApp filer: a small program that serves the ONTAP API on 127.0.0.1 at the given port,
// answering from a data file of the filer's state (filer.xml beside it). Not the filer's software.
//   mono NetAppFiler.exe <port> <data file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace NetAppFiler
{
    class NetAppFiler
    {
        private static readonly XNamespace Admin = "http://www.netapp.com/filer/admin";
        private static XElement _data;

        static void Main(string[] args)
        {
            _data = XElement.Load(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)_data.Attribute("user") + ":" + (string)_data.Attribute("password")));
            if (context.Request.Headers["Authorization"] != "Basic " + credentials)
            {
                context.Response.StatusCode = 401;
                return;
            }
            XElement call;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                call = XElement.Parse(reader.ReadToEnd()).Elements().First();
            }
            var results = Results(call);
            foreach (var element in results.DescendantsAndSelf())
            {
                element.Name = Admin + element.Name.LocalName;
            }
            var bytes = Encoding.UTF8.GetBytes(new XElement(Admin + "netapp", new XAttribute("version", "1.180"), results).ToString());
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static XElement Results(XElement call)
        {
            var api = call.Name.LocalName;
            var objectName = (string)call.Element(Name(call, "objectname"));
            var perfObject = _data.Elements("perf-object").FirstOrDefault(o => (string)o.Attribute("name") == objectName);
            if (api == "perf-object-get-instances" && perfObject != null)
            {
                var asked = call.Descendants(Name(call, "instance-uuid")).Select(u => u.Value).ToList();
                return Passed(new XElement("instances", perfObject.Elements("instance-data").Where(i => asked.Contains((string)i.Element("uuid")))));
            }
            if (api == "perf-object-instance-list-info-iter" && perfObject != null)
            {
                return Iterate(call, perfObject.Elements("instance-data").Select(i => new XElement("instance-info", i.Element("name"), i.Element("uuid"))));
            }
            if (api == "aggr-check-spare-low")
            {
                var node = (string)call.Element(Name(call, "node"));
                var spares = _data.Elements("iter").Single(i => (string)i.Attribute("name") == "aggr-spare-get-iter")
                    .Elements().Count(d => (string)d.Element("original-owner") == node);
                return Passed(new XElement("is-spare-low", spares < (int)_data.Element("min-spare-count") ? "true" : "false"));
            }
            var iter = _data.Elements("iter").FirstOrDefault(i => (string)i.Attribute("name") == api);
            if (iter != null)
            {
                return Iterate(call, iter.Elements());
            }
            var stored = _data.Elements("call").FirstOrDefault(c => (string)c.Attribute("name") == api);
            if (stored != null)
            {
                return Passed(stored.Elements());
            }
            return new XElement("results", new XAttribute("status", "failed"), new XAttribute("errno", 13005),
                new XAttribute("reason", $"Unable to find API: {api}"));
        }

        private static XName Name(XElement call, string localName)
        {
            return call.Name.Namespace + localName;
        }

        /// <summary>
        /// The records matching every value under query ("*" matches any), one page of them from tag.
        /// </summary>
        private static XElement Iterate(XElement call, IEnumerable<XElement> records)
        {
            var query = call.Element(Name(call, "query"))?.Elements().FirstOrDefault();
            var matching = records.Where(r => query == null || Matches(r, query)).ToList();
            var start = int.Parse((string)call.Element(Name(call, "tag")) ?? "0");
            var max = int.Parse((string)call.Element(Name(call, "max-records")) ?? "20");
            var page = matching.Skip(start).Take(max).ToList();
            var results = Passed(new XElement("num-records", page.Count));
            if (page.Count > 0)
            {
                results.Add(new XElement("attributes-list", page));
            }
            if (start + max < matching.Count)
            {
                results.Add(new XElement("next-tag", start + max));
            }
            return results;
        }

        private static bool Matches(XElement record, XElement query)
        {
            if (record.Name.LocalName != query.Name.LocalName)
            {
                return false;
            }
            if (!query.HasElements)
            {
                return query.Value == "*" || query.Value == record.Value;
            }
            return query.Elements().All(q => q.Value == "*" || record.Elements().Any(r => Matches(r, q)));
        }

        private static XElement Passed(params object[] content)
        {
            return new XElement("results", new XAttribute("status", "passed"), content);
        }
    }
}
