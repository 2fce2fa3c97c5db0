// Replacement for SYF, the operator's web API that Service1 calls at App.config UrlSYF: each call is one JSON
// object {"action": …, parameters}. It holds the queue of Simphony requests and the open checks of each location,
// starting from a JSON file ({"Requests": [{IDSimphonyApi, IDLocation, EmployeeID, SOAPAction, Url, XmlBody}],
// "OpenChecks": [{IDLocation, CheckNum, CheckLastServiceTime, …}]}), and prints one line for each call.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class SyfServer
    {
        public JObject Data;

        public SyfServer(JObject data)
        {
            Data = data;
        }

        // Times such as CheckLastServiceTime stay the strings they were sent as.
        public static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public string Handle(string soapAction, string body)
        {
            JObject p = Parse(body);
            string action = (string)p["action"], id = (string)p["IDSimphonyApi"], location = (string)p["IDLocation"];
            JArray requests = (JArray)Data["Requests"], checks = (JArray)Data["OpenChecks"];
            JToken request = requests.FirstOrDefault(r => (string)r["IDSimphonyApi"] == id);
            JToken[] held = checks.Where(c => (string)c["IDLocation"] == location).ToArray();
            string stored;
            switch (action)
            {
                case "getSimphonyApi":
                    string openCheck = string.Join("|", held.Select(c => c["CheckNum"] + "_" + c["CheckLastServiceTime"]));
                    JArray queue = new JArray(requests.Where(r => (string)r["IDLocation"] == location && r["Progressed"] == null).Select(r => r.DeepClone()));
                    foreach (JToken r in queue)
                        r["OpenCheck"] = openCheck == "" ? "-" : openCheck;
                    Console.WriteLine("SYF {0} {1}: {2} requests, OpenCheck {3}", action, location, queue.Count, openCheck);
                    return queue.ToString(Formatting.None);
                case "progressSimphonyApi":
                    request["Progressed"] = true;
                    stored = "taken off the queue";
                    break;
                case "writeSimphonyResponse":
                case "writeSimphonyOrderSuccess":
                case "writeSimphonyError":
                case "writeSimphonyOrderError":
                case "writeSimphonyOpenCheckError":
                    stored = (string)(p["Response"] ?? p["Error"]);
                    request[action] = stored;
                    break;
                case "saveOpenCheck":
                    foreach (JToken c in held.Where(c => (string)c["CheckNum"] == (string)p["CheckNum"]))
                        c.Remove();
                    p.Remove("action");
                    checks.Add(p);
                    stored = "check " + p["CheckNum"] + " at " + p["CheckLastServiceTime"] + ", " + p["CheckDetail"];
                    break;
                case "closeAllOpenCheck":
                    string[] closed = ((string)p["AllCloseCheck"]).Split('|');
                    foreach (JToken c in held.Where(c => closed.Contains((string)c["CheckNum"])))
                        c.Remove();
                    stored = "closed " + p["AllCloseCheck"];
                    break;
                default:
                    throw new ArgumentException("Unknown action " + action);
            }
            Console.WriteLine("SYF {0} {1}: {2}", action, id ?? location, stored);
            return "{\"result\":\"ok\"}";
        }
    }
}
