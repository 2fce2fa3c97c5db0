// Stand-in for the Oracle MICROS Simphony EGateway (SOAP 1.1), the restaurant POS server that Service1 sends
// each queued request to. It holds a small menu and the open checks of its revenue centers in memory and answers
// from them: GetConfigurationInfo, PostTransactionEx, AddToExistingCheckEx, GetOpenChecksByRVC, GetCheckDetail.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    public class SimphonyServer
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Si = "http://micros-hosting.com/EGateway/";
        static readonly string[] RevenueCenters = { "1", "2" };
        static readonly Dictionary<string, Tuple<string, decimal>> Menu = new Dictionary<string, Tuple<string, decimal>>
        {
            { "101", Tuple.Create("Margherita", 7.50m) },
            { "102", Tuple.Create("Diavola", 8.50m) },
            { "201", Tuple.Create("Acqua", 1.50m) },
            { "202", Tuple.Create("Birra", 4.00m) },
        };

        public class Check
        {
            public string Seq, Num, RevenueCenter, Employee, Table, OpenTime, LastServiceTime;
            public List<string> Items = new List<string>();
            public decimal TotalDue { get { return Items.Sum(i => Menu[i].Item2); } }
        }

        public List<Check> Checks = new List<Check>();

        public string Handle(string soapAction, string body)
        {
            XDocument request = XDocument.Parse(body);
            string action = soapAction.Trim('"').Split('/').Last(), wrapper;
            object[] content;
            Check check;
            switch (action)
            {
                case "GetConfigurationInfo":
                    wrapper = "configInfoResponse";
                    string type = Value(request, "ConfigurationInfoType");
                    content = type != "MenuItemDefinitions" ? Failed("Configuration info type " + type + " not available")
                        : new object[] { Result(null), E("ConfigInfoType", type), E("MenuItemDefinitions", new XElement("MenuItems", Menu.Keys.Select(MenuItem)).ToString(SaveOptions.DisableFormatting)) };
                    break;
                case "PostTransactionEx":
                case "AddToExistingCheckEx":
                    wrapper = "pTotalsResponse";
                    string[] items = request.Descendants().Where(x => x.Name.LocalName == "MiObjectNum").Select(x => x.Value).ToArray();
                    check = action == "AddToExistingCheckEx" ? Checks.FirstOrDefault(c => c.Seq == Value(request, "CheckSeq")) : new Check
                    {
                        Seq = (Checks.Count + 1).ToString(),
                        Num = (Checks.Count + 1001).ToString(),
                        RevenueCenter = Value(request, "CheckRevenueCenterObjectNum"),
                        Employee = Value(request, "CheckEmployeeObjectNum"),
                        Table = Value(request, "CheckTableObjectNum"),
                        OpenTime = DateTime.Now.ToString("s"),
                    };
                    string unknown = items.FirstOrDefault(i => !Menu.ContainsKey(i));
                    if (check == null)
                        content = Failed("Check " + Value(request, "CheckSeq") + " not found");
                    else if (!RevenueCenters.Contains(check.RevenueCenter))
                        content = Failed("Revenue center " + check.RevenueCenter + " not found");
                    else if (unknown != null)
                        content = Failed("Menu item " + unknown + " not found");
                    else
                    {
                        if (action == "PostTransactionEx")
                            Checks.Add(check);
                        check.Items.AddRange(items);
                        check.LastServiceTime = DateTime.Now.ToString("s");
                        content = new object[] { Result(null), E("CheckNum", check.Num), E("CheckSeq", check.Seq), E("TotalsTotalDue", check.TotalDue) };
                    }
                    break;
                case "GetOpenChecksByRVC":
                    wrapper = "openChecks";
                    string rvc = Value(request, "RVCObjectNum");
                    content = !RevenueCenters.Contains(rvc) ? Failed("Revenue center " + rvc + " not found")
                        : new object[] { Result(null), E("CheckSummary", Checks.Where(c => c.RevenueCenter == rvc).Select(c => E("OpenCheck",
                            E("CheckEmployeeObjectNum", c.Employee), E("CheckLastServiceTime", c.LastServiceTime), E("CheckNum", c.Num),
                            E("CheckOpenTime", c.OpenTime), E("CheckRevenueCenterObjectNum", c.RevenueCenter), E("CheckSeq", c.Seq),
                            E("CheckTableObjectNum", c.Table), E("CheckTotalDue", c.TotalDue)))) };
                    break;
                case "GetCheckDetail":
                    wrapper = "ppCheckDetailResponse";
                    check = Checks.FirstOrDefault(c => c.Seq == Value(request, "CheckSeqNumber"));
                    content = check == null ? Failed("Check " + Value(request, "CheckSeqNumber") + " not found")
                        : new object[] { Result(null), E("CheckDetail", new XElement("Check", new XAttribute("Num", check.Num), new XAttribute("Table", check.Table),
                            new XAttribute("TotalDue", check.TotalDue), check.Items.Select(MenuItem)).ToString(SaveOptions.DisableFormatting)) };
                    break;
                default:
                    throw new ArgumentException("Unknown SOAPAction " + soapAction);
            }
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", E(action + "Response", E(wrapper, content)))).ToString(SaveOptions.DisableFormatting);
        }

        static string Value(XDocument request, string name)
        {
            return request.Descendants().Where(x => x.Name.LocalName == name).Select(x => x.Value).FirstOrDefault() ?? "";
        }

        static XElement E(string name, params object[] content)
        {
            return new XElement(Si + name, content);
        }

        static XElement MenuItem(string objectNum)
        {
            return new XElement("MenuItem", new XAttribute("ObjectNum", objectNum), new XAttribute("Name", Menu[objectNum].Item1), new XAttribute("Price", Menu[objectNum].Item2));
        }

        static XElement Result(string error)
        {
            return E("OperationalResult", E("Success", error == null), E("ErrorMessage", error ?? ""));
        }

        static object[] Failed(string error)
        {
            return new object[] { Result(error) };
        }
    }
}
