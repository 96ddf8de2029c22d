// A plain stand-in for the WinQBase program, so that the bridge can run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace WinQBase
{
    public class WinQBase
    {
        private static readonly string[] Types = { ".txt", ".csv", ".xml", ".json", ".ini", ".dat" };

        private class Item
        {
            public string Name;
            public int Type;
            public string Text;
        }

        private static readonly List<Item> items = new List<Item>();

        public static void Main(string[] modes)
        {
            var server = new NamedPipeServerStream("WinQBaseCaliber", PipeDirection.InOut);
            while (true) {
                Console.WriteLine("Waiting for the bridge...");
                server.WaitForConnection();
                var reader = new StreamReader(server);
                var writer = new StreamWriter(server);
                string request;
                while ((request = reader.ReadLine()) != null && request != "exit") {
                    Console.WriteLine("Request: " + request);
                    writer.WriteLine(Answer(request.Split(';'), modes));
                    writer.Flush();
                }
                server.Disconnect();
            }
        }

        private static string Answer(string[] request, string[] modes)
        {
            var item = request.Length > 1 ? items.Find(i => i.Name == request[1]) : null;
            switch (request[0]) {
                case "load" when request.Length == 3:
                    var type = Array.IndexOf(Types, Path.GetExtension(request[2]).ToLowerInvariant());
                    if (type < 0 || !File.Exists(request[2])) return "NOTFOUND";
                    items.Remove(item);
                    items.Add(new Item { Name = request[1], Type = type, Text = File.ReadAllText(request[2]) });
                    return "OK";
                case "save" when request.Length == 3:
                    if (item == null) return "NOTFOUND";
                    try {
                        File.WriteAllText(request[2], item.Text);
                    } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                        return "NOTCREATED";
                    }
                    return "OK";
                case "delete" when request.Length == 2:
                    return items.Remove(item) ? "OK" : "NOTFOUND";
                case "rename" when request.Length == 3:
                    if (item == null || items.Any(i => i.Name == request[2])) return "NOTFOUND";
                    item.Name = request[2];
                    return "OK";
                case "isThere" when request.Length == 2:
                    return item != null ? "OK" : "NO";
                case "getItemCount" when request.Length == 2:
                    return items.Count(i => i.Type.ToString() == request[1]).ToString();
                case "getItemName" when request.Length == 3:
                    var names = items.Where(i => i.Type.ToString() == request[1]).Select(i => i.Name);
                    return (int.TryParse(request[2], out var index) ? names.ElementAtOrDefault(index) : null) ?? "INVALID";
                case "getMode" when request.Length == 2:
                    return (int.TryParse(request[1], out var line) ? modes.ElementAtOrDefault(line) : null) ?? "INVALID";
                case "finish" when request.Length == 2:
                    Console.WriteLine("The run finished with " + request[1]);
                    return "OK";
                default:
                    return "UNKNOWN";
            }
        }
    }
}
