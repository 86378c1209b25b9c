// The grid stand-in: a plain replacement for a Second Life / OpenSim grid (a game's server), not a rebuild of one.
// It holds its users' inventories and the assets in memory and serves, on 127.0.0.1, the grid info, OpenSim's
// XInventory and asset services and a plain login. Usage: GridServer.exe <port> (<first> <last> <password>)...
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace GridServer
{
    public static class Program
    {
        static GridStore Store = new GridStore();
        static int Port;

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out Port) || (args.Length - 1) % 3 != 0)
            {
                Console.Error.WriteLine("usage: GridServer.exe <port> [<first name> <last name> <password>]...");
                return 1;
            }
            for (int i = 1; i < args.Length; i += 3)
            {
                var user = Store.AddUser(args[i], args[i + 1], args[i + 2]);
                Console.WriteLine("user {0} {1}: agent {2}, inventory root {3}", user.FirstName, user.LastName, user.AgentId, user.RootFolderId);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", Port));
            listener.Start();
            Console.WriteLine("grid stand-in listening on http://127.0.0.1:{0}/", Port);

            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath.TrimEnd('/');
                string body = string.Empty;
                if (request.HasEntityBody)
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();

                XElement answer;
                if (request.HttpMethod == "GET" && path == "/get_grid_info")
                    answer = GridInfo();
                else if (request.HttpMethod == "POST" && path == "/login")
                    answer = Login(HttpUtility.ParseQueryString(body));
                else if (request.HttpMethod == "POST" && path == "/xinventory")
                    answer = XInventory(HttpUtility.ParseQueryString(body));
                else if (request.HttpMethod == "POST" && path == "/assets")
                    answer = new XElement("string", Store.StoreAsset(XDocument.Parse(body).Root));
                else if (request.HttpMethod == "GET" && path.StartsWith("/assets/"))
                    answer = Store.GetAsset(path.Substring("/assets/".Length));
                else
                    answer = null;

                if (answer == null)
                {
                    response.StatusCode = 404;
                    response.Close();
                }
                else
                    Send(response, answer);
                Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, path, response.StatusCode);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} {1} failed: {2}", request.HttpMethod, request.Url.AbsolutePath, e.Message);
                try
                {
                    response.StatusCode = 500;
                    response.Close();
                }
                catch (Exception) { }
            }
        }

        static void Send(HttpListenerResponse response, XElement answer)
        {
            var buffer = new MemoryStream();
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(buffer, settings))
                new XDocument(answer).Save(writer);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            response.Close();
        }

        static XElement GridInfo()
        {
            return new XElement("gridinfo",
                new XElement("gridnick", "local"),
                new XElement("gridname", "Local grid stand-in (port " + Port + ")"),
                new XElement("login", string.Format("http://localhost:{0}/", Port)));
        }

        // POST /login: first, last, passwd (plain or "$1$" + MD5 hex)
        static XElement Login(NameValueCollection form)
        {
            // Unlike the XML-RPC login_to_simulator call that Second Life and OpenSim grids
            // answer, this login reads a form-encoded body and answers with a plain LoginResponse
            // element holding only the login flag, agent id, inventory root and a message.
            var user = Store.FindUser(form["first"], form["last"]);
            if (user == null || !user.CheckPassword(form["passwd"]))
                return new XElement("LoginResponse",
                    new XElement("login", "false"),
                    new XElement("message", "Could not authenticate your avatar. Please check your username and password."));
            return new XElement("LoginResponse",
                new XElement("login", "true"),
                new XElement("agent_id", user.AgentId),
                new XElement("inventory_root", user.RootFolderId),
                new XElement("message", "Welcome to the grid stand-in"));
        }

        // POST /xinventory: OpenSim's inventory service, form-encoded with METHOD
        static XElement XInventory(NameValueCollection form)
        {
            var result = new XElement("ServerResponse");
            Guid principal = ParseGuid(form["PRINCIPAL"]);
            switch (form["METHOD"])
            {
                case "GETROOTFOLDER":
                    var root = Store.GetRootFolder(principal);
                    if (root != null)
                        result.Add(root.ToXml("folder"));
                    break;
                case "GETFOLDER":
                    var folder = Store.GetFolder(ParseGuid(form["ID"]));
                    if (folder != null)
                        result.Add(folder.ToXml("folder"));
                    break;
                case "GETFOLDERFORTYPE":
                    var typed = Store.GetFolderForType(principal, int.Parse(form["TYPE"]));
                    if (typed != null)
                        result.Add(typed.ToXml("folder"));
                    break;
                case "GETFOLDERCONTENT":
                    Guid folderId = ParseGuid(form["FOLDER"]);
                    var folders = new XElement("FOLDERS");
                    var items = new XElement("ITEMS");
                    int n = 0;
                    foreach (var f in Store.GetSubFolders(folderId))
                        folders.Add(f.ToXml("folder_" + n++));
                    n = 0;
                    foreach (var i in Store.GetItems(folderId))
                        items.Add(i.ToXml("item_" + n++));
                    // empty lists as <FOLDERS></FOLDERS>, as readers that step into them expect
                    if (!folders.HasElements) folders.Value = string.Empty;
                    if (!items.HasElements) items.Value = string.Empty;
                    result.Add(folders, items);
                    break;
                case "GETITEM":
                    var item = Store.GetItem(ParseGuid(form["ID"]));
                    if (item != null)
                        result.Add(item.ToXml("item"));
                    break;
                case "ADDFOLDER":
                    result.Add(new XElement("RESULT", Store.AddFolder(InventoryFolder.FromForm(form)) ? "True" : "False"));
                    break;
                case "ADDITEM":
                    result.Add(new XElement("RESULT", Store.AddItem(InventoryItem.FromForm(form)) ? "True" : "False"));
                    break;
                case "UPDATEITEM":
                    result.Add(new XElement("RESULT", Store.UpdateItem(InventoryItem.FromForm(form)) ? "True" : "False"));
                    break;
                case "DELETEITEMS":
                    var ids = (form.GetValues("ITEMS[]") ?? form.GetValues("ITEMS") ?? new string[0]).Select(ParseGuid);
                    result.Add(new XElement("RESULT", Store.DeleteItems(principal, ids) ? "True" : "False"));
                    break;
                // Only the methods above are served; other methods that OpenSim's XInventory
                // service answers, such as MOVEITEMS or DELETEFOLDERS, end here and get a 404 from
                // Handle.
                default:
                    return null;
            }
            if (!result.HasElements)
                result.Add(new XElement("RESULT", "null"));
            return result;
        }

        public static Guid ParseGuid(string text)
        {
            Guid id;
            return Guid.TryParse(text, out id) ? id : Guid.Empty;
        }
    }
}
