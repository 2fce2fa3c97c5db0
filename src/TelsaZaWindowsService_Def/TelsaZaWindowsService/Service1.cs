/*
 * A Windows service that, every 30 seconds, asks a remote JSON endpoint (appSettings UrlSYF) for
 * the pending SOAP jobs of one location (appSettings IDLocation). It posts each job's envelope to
 * that job's own URL and reports the outcome back to the same endpoint. OnStart arms a one-shot
 * timer whose handler re-arms it in a finally block, so poll cycles run one after another and
 * never overlap. Every call to the JSON endpoint goes through doDirectRequestSyf, with an "action"
 * parameter naming the remote operation. Every SOAP call goes through SendSOAPRequest, which
 * signals failure by returning text that starts with "ERROR". OnElapsedTime chooses how to read
 * each SOAP reply by the job's exact SOAPAction string, and WriteToFile writes a daily log only
 * when IsDebug is "1".
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Timers;
using System.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelsaZa
{
    /// <summary>
    /// Holds the timer that drives the polling loop; all work happens inside OnElapsedTime on the
    /// timer's thread.
    /// </summary>
    public class Service1 : ServiceBase
    {
        public int delayChiamata = 0;
        /// <summary>
        /// Single timer shared by OnStart and the Elapsed handler; it is re-enabled after each
        /// cycle rather than auto-repeating.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Created by InitializeComponent and released in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public Service1()
        {
            // Sets ServiceName before the service is run.
            InitializeComponent();
        }

        /// <summary>
        /// Logs the start, then wires and arms the timer; the first poll runs one interval after
        /// start, not immediately.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            WriteToFile("Service is started at " + DateTime.Now);
            // The finally re-enables the timer even when a cycle throws, so one failing cycle does
            // not stop later ones; nothing here catches the exception.
            timer.Elapsed += new System.Timers.ElapsedEventHandler((source, e) => { try { this.OnElapsedTime(source, e); } finally { timer.Enabled = true; } });
            // With AutoReset false, the 30 s gap is counted from the end of one cycle to the start
            // of the next, so a slow cycle pushes back the next one.
            timer.Interval = 30000; //number in miliseconds    
            timer.AutoReset = false; // the next tick is armed when this one ends, so two never overlap
            // Starts the countdown to the first Elapsed event.
            timer.Enabled = true;
        }
        protected override void OnStop()
        {
            // Only writes a log line; a cycle already running is not waited for here.
            WriteToFile("Service is stopped at " + DateTime.Now);
        }

        /// <summary>
        /// Serializes the whole document, markup included, through an XmlTextWriter into a
        /// StringWriter; unlike InnerText, this keeps elements and attributes, so the full SOAP
        /// reply can be sent to the endpoint as text.
        /// </summary>
        public string GetXMLAsString(XmlDocument myxml)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter tx = new XmlTextWriter(sw);
            myxml.WriteTo(tx);
            return sw.ToString();
        }
        /// <summary>
        /// Posts an XML body and returns the raw reply text. Any exception is logged and turned
        /// into "ERROR:" plus its message: an XML parse error, a network failure, or a non-success
        /// HTTP status (GetResponse throws WebException for those). Callers test that prefix
        /// instead of catching exceptions.
        /// </summary>
        public string SendSOAPRequest(string url, string soapAction, string XmlBody)
        {
            string response = "";
            try
            {
                XmlDocument soapEnvelopeXml = new XmlDocument();
                // Parsing first means a malformed body fails before any network call is made; Save
                // later re-serializes the parsed document into the request.
                soapEnvelopeXml.LoadXml(XmlBody);

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                // When soapAction is null, the target URL is sent as the SOAPAction header.
                webRequest.Headers.Add("SOAPAction", soapAction ?? url);
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                // The request stream must be closed, which completes the body, before GetResponse
                // is called.
                using (Stream stream = webRequest.GetRequestStream())
                {
                    soapEnvelopeXml.Save(stream);
                }
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(webResponse.GetResponseStream()))
                    {
                        response = rd.ReadToEnd();
                    }
                }
                return response;
            }
            catch (Exception e)
            {
                WriteToFile("ERROR:" + e.Message);
                response = "ERROR:" + e.Message;
            }
            // Reached only after a failure, so the returned text always starts with "ERROR:".
            return response;

        }
        /// <summary>
        /// Posts the parameters as one flat JSON object and returns the reply parsed by Json.NET.
        /// For example, ("action","x") and ("IDLocation","12") are sent as
        /// {"action":"x","IDLocation":"12"}. A repeated name overwrites the earlier value, so the
        /// last one wins. On any failure it logs and returns the initial empty string instead of a
        /// parsed token.
        /// </summary>
        public dynamic doDirectRequestSyf(string apiUrl,params ApiParameter[] parametri)
        {
            string responseString = "";
            dynamic responseData = "";
            try
            {

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiUrl);
                // This is a process-wide setting, so it also applies to the HttpWebRequests made
                // later by SendSOAPRequest.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                // A null proxy makes the request connect directly, ignoring any system proxy.
                httpWebRequest.Proxy = null;
                // 1,000,000 ms is about 16.7 minutes for GetRequestStream and GetResponse; a cycle
                // can block that long per call.
                httpWebRequest.Timeout = 1000000;
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    JObject json = new JObject();
                    for (int i = 0; i < parametri.Length; i++)
                    {
                        // Values typed "bool" or "collection" go in as JRaw, so their text is
                        // written as literal JSON (for example [1,2] stays an array). Any other
                        // value is converted to a string and quoted, so 5 is sent as "5".
                        if (parametri[i].type == "bool" || parametri[i].type == "collection")
                            json[parametri[i].name] = new JRaw(parametri[i].value);
                        else
                            json[parametri[i].name] = new JValue(Convert.ToString((object)parametri[i].value));
                    }
                    // Compact JSON without indentation or line breaks.
                    streamWriter.Write(json.ToString(Newtonsoft.Json.Formatting.None));
                }
                // A non-success status makes GetResponse throw, which lands in the catch below.
                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                }
                // With dynamic as the target type, Json.NET returns a JToken such as a JObject or
                // JArray, so callers read members dynamically.
                responseData = JsonConvert.DeserializeObject<dynamic>(responseString);
                return responseData;
            }
            catch (Exception e)
            {
                WriteToFile("ERROR:" + e.Message);
                responseString = "ERROR:" + e.Message;
            }
            // Reached only after a failure, so callers get the empty string, not null.
            return responseData;
        }
        /// <summary>
        /// Runs one poll cycle. It fetches the job list and, for each job, first reports progress,
        /// then makes the SOAP call, then sends a result or error back. The SOAPAction decides
        /// which XPaths read the reply and which actions report it; jobs with other actions are
        /// sent, but no result is reported.
        /// </summary>
        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            /////////*INVIO RICHIESTA*/

            WriteToFile("Service is recall at " + DateTime.Now);
            // Both settings are read again on every cycle and written to the log.
            string idlocation = ConfigurationManager.AppSettings.Get("IDLocation");
            string urlSyf = ConfigurationManager.AppSettings.Get("UrlSYF");
            WriteToFile("IDLocation" + idlocation);
            WriteToFile("UrlSYF" + urlSyf);
            string action_richiesta = "getSimphonyApi";
            ApiParameter param1 = new ApiParameter("action", action_richiesta);
            ApiParameter param2 = new ApiParameter("IDLocation", idlocation);
            // Asks the endpoint for the pending jobs of this location.
            var response_richiesta = doDirectRequestSyf(urlSyf, param1, param2);
            // Turns the parsed reply back into JSON text and parses it again; the loop expects a
            // sequence of job objects carrying the fields read below.
            string responseString = Convert.ToString(response_richiesta);
            dynamic objResponse = JsonConvert.DeserializeObject(responseString);
            foreach (var item in objResponse)
            {
                var IDSimphonyApi = Convert.ToString(item.IDSimphonyApi);
                var EmployeeID = Convert.ToString(item.EmployeeID);
                var SOAPAction = Convert.ToString(item.SOAPAction);
                var Url = Convert.ToString(item.Url);
                var XmlBody = Convert.ToString(item.XmlBody);
                // OpenCheck is either "-" or a '|'-separated list of "checkNum_lastServiceTime"
                // entries already known to the endpoint, e.g. "101_A|102_B"; both open-check loops
                // below split it this way.
                var OpenCheck = Convert.ToString(item.OpenCheck);
                WriteToFile("IDSimphonyApi " + IDSimphonyApi);
                WriteToFile("SOAPAction " + SOAPAction);
                WriteToFile("Url " + Url);
                WriteToFile("XmlBody " + XmlBody);

                /*PROGRESSIVO*/
                ApiParameter param3 = new ApiParameter("action", "progressSimphonyApi");
                // Tells the endpoint this job id is being processed before the SOAP call; the
                // reply is not inspected.
                ApiParameter param4 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                var response = doDirectRequestSyf(urlSyf, param3, param4);

                // The job supplies the target URL, the SOAPAction header and the envelope.
                string soapResponse = SendSOAPRequest(Url, SOAPAction, XmlBody);
                // Matches the "ERROR:" prefix that SendSOAPRequest puts on failures.
                string prefix = soapResponse.Substring(0, 5);
                if (prefix == "ERROR")
                {
                    // The whole error text is reported against the job id, and no reply parsing is
                    // attempted.
                    ApiParameter param5 = new ApiParameter("action", "writeSimphonyError");
                    ApiParameter param6 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                    ApiParameter param7 = new ApiParameter("Error", soapResponse);
                    var response_error = doDirectRequestSyf(urlSyf, param5, param6, param7);
                }
                else
                {
                    XmlDocument xdoc = new XmlDocument();
                    // The reply is parsed before branching; the SOAPAction comparisons below are
                    // exact and case-sensitive.
                    xdoc.LoadXml(soapResponse);
                    if (SOAPAction == "http://micros-hosting.com/EGateway/GetConfigurationInfo")
                    {
                        // XPath 1.0 needs a prefix to match elements in a namespace, so "si" is
                        // bound to the gateway namespace that the reply's elements use.
                        XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
                        ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                        ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        ns.AddNamespace("si", "http://micros-hosting.com/EGateway/");

                        // ErrorMessage text becomes the error payload, and Success is compared
                        // with "true".
                        XmlNode node = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:GetConfigurationInfoResponse/si:configInfoResponse/si:OperationalResult/si:ErrorMessage", ns);
                        XmlNode SuccessNode = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:GetConfigurationInfoResponse/si:configInfoResponse/si:OperationalResult/si:Success", ns);
                        string Success = SuccessNode.InnerText;
                        string XmlData = node.InnerText;
                        WriteToFile("Success: " + Success);
                        // OperationalResult and ConfigInfoType are removed before InnerText is
                        // taken, so only the text of the remaining configuration content is saved.
                        XmlNode OperationalResultNode = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:GetConfigurationInfoResponse/si:configInfoResponse/si:OperationalResult", ns);
                        if (OperationalResultNode != null)
                        {
                            OperationalResultNode.ParentNode.RemoveChild(OperationalResultNode);
                        }
                        XmlNode ConfigInfoTypeNode = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:GetConfigurationInfoResponse/si:configInfoResponse/si:ConfigInfoType", ns);
                        if (ConfigInfoTypeNode != null)
                        {
                            ConfigInfoTypeNode.ParentNode.RemoveChild(ConfigInfoTypeNode);
                        }
                        // InnerText joins all remaining text with no markup; the next lines strip
                        // line breaks and tabs but keep spaces, so "a\r\n\tb c" becomes "ab c".
                        string DaSalvareString = xdoc.InnerText;
                        DaSalvareString = DaSalvareString.Replace("\r\n", "").Trim();
                        DaSalvareString = DaSalvareString.Replace("\n", "").Trim();
                        DaSalvareString = DaSalvareString.Replace("\r", "").Trim();
                        DaSalvareString = DaSalvareString.Replace("\t", "").Trim();

                        // Only the exact lowercase text "true" counts as success; anything else
                        // reports ErrorMessage.
                        if (Success == "true")
                        {
                            ApiParameter param8 = new ApiParameter("action", "writeSimphonyResponse");
                            ApiParameter param9 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param10 = new ApiParameter("Response", DaSalvareString);
                            var response_conferma = doDirectRequestSyf(urlSyf, param8, param9, param10);

                        }
                        else
                        {
                            ApiParameter param11 = new ApiParameter("action", "writeSimphonyError");
                            ApiParameter param12 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param13 = new ApiParameter("Error", XmlData);
                            var response_errore = doDirectRequestSyf(urlSyf, param11, param12, param13);
                        }
                    }
                    else if (SOAPAction == "http://micros-hosting.com/EGateway/PostTransactionEx")
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
                        ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                        ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        ns.AddNamespace("si", "http://micros-hosting.com/EGateway/");


                        // Success is read from the transaction reply's OperationalResult.
                        XmlNode node = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:PostTransactionExResponse/si:pTotalsResponse/si:OperationalResult/si:Success", ns);
                        string Success = node.InnerText;
                        WriteToFile("SuccessOrdine: " + Success);
                        // The whole reply XML is serialized with double quotes turned into single
                        // quotes. The cleanup below also drops line breaks and every space,
                        // including spaces inside attributes and text. For example, <a x="1"> b
                        // </a> becomes <ax='1'>b</a>.
                        string XmlData = GetXMLAsString(xdoc).Replace("\"", "'").Trim();

                        /*PULIZIA STRINGA*/
                        XmlData = XmlData.Replace("\"", "'").Trim();
                        XmlData = XmlData.Replace("\r\n", "").Trim();
                        XmlData = XmlData.Replace("\n", "").Trim();
                        XmlData = XmlData.Replace("\r", "").Trim();
                        XmlData = XmlData.Replace(" ", "").Trim();

                        // Success and failure send the same cleaned XML and differ only in the
                        // action name.
                        if (Success == "true")
                        {

                            ApiParameter param14 = new ApiParameter("action", "writeSimphonyOrderSuccess");
                            ApiParameter param15 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param16 = new ApiParameter("Response", XmlData);
                            var response_conferma = doDirectRequestSyf(urlSyf, param14, param15, param16);
                        }
                        else
                        {
                            ApiParameter param17 = new ApiParameter("action", "writeSimphonyOrderError");
                            ApiParameter param18 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param19 = new ApiParameter("Error", XmlData);
                            var response_errore = doDirectRequestSyf(urlSyf, param17, param18, param19);
                        }

                    }
                    else if (SOAPAction == "http://micros-hosting.com/EGateway/GetOpenChecksByRVC")
                    {
                        //OPEN CHECKS DETAIL
                        XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
                        ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                        ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        ns.AddNamespace("si", "http://micros-hosting.com/EGateway/");
                        // Success flag of the open-checks query; XmlData is only used if it is not
                        // "true".
                        XmlNode node = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:GetOpenChecksByRVCResponse/si:openChecks/si:OperationalResult/si:Success", ns);
                        string Success = node.InnerText;
                        WriteToFile("GetOpenChecks: " + Success);
                        string XmlData = GetXMLAsString(xdoc).Replace("\"", "'").Trim();
                        if (Success == "true")
                        {
                            // Each child of CheckSummary is one open check, and its child elements
                            // hold that check's fields, matched below by Name.
                            XmlNode CheckSummaryNode = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:GetOpenChecksByRVCResponse/si:openChecks/si:CheckSummary", ns);
                            //CLOSED SYF
                            if (OpenCheck != "-")
                            {
                                string[] checkSformati = OpenCheck.Split('|');
                                try
                                {
                                    string CloseChecksVecchi = "";
                                    foreach (string CurrentCloseCheckSyf in checkSformati)
                                    {
                                        string[] check = CurrentCloseCheckSyf.Split('_');
                                        if (check.Length > 1)
                                        {
                                            string CheckNumSYF = check[0];
                                            if (CheckNumSYF != "")
                                            {
                                                // Set to 1 when the known number is still open on
                                                // the gateway; 0 means it is closed there.
                                                int daChiudere = 0;
                                                foreach (XmlNode child in CheckSummaryNode.ChildNodes)
                                                {
                                                    string CheckNum = "";
                                                    foreach (XmlNode CheckDataNode in child.ChildNodes)
                                                    {
                                                        if (CheckDataNode.Name == "CheckNum")
                                                        {
                                                            CheckNum = CheckDataNode.InnerText;
                                                        }
                                                    }
                                                    if (CheckNumSYF == CheckNum)
                                                    {
                                                        daChiudere = 1;
                                                    }
                                                }
                                                if (daChiudere == 0)
                                                {
                                                    // Every collected number is followed by '|',
                                                    // including the last.
                                                    CloseChecksVecchi = CloseChecksVecchi + CheckNumSYF + "|";
                                                }

                                            }
                                        }
                                    }
                                    WriteToFile("DA CHIUDERE:" + CloseChecksVecchi);
                                    // All stale checks are closed in one request, sent with the
                                    // location and the job's employee.
                                    if (CloseChecksVecchi != "")
                                    {
                                        //CLOSE
                                        ApiParameter param21 = new ApiParameter("action", "closeAllOpenCheck");
                                        ApiParameter param22 = new ApiParameter("IDLocation", idlocation);
                                        ApiParameter param23 = new ApiParameter("AllCloseCheck", CloseChecksVecchi);
                                        ApiParameter param24 = new ApiParameter("EmployeeID", EmployeeID);

                                        var response_invio = doDirectRequestSyf(urlSyf, param21, param22, param23, param24);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure here is only logged, so the sending loop below
                                    // still runs.
                                    WriteToFile("ERRORCICLOCHIUDI:" + ex.Message);
                                }
                                //FINE CLOSED SYF
                            }
                            // Sends new or changed checks: a check is skipped only when both its
                            // number and its last service time match a known entry. For example,
                            // with OpenCheck "101_A", check 101 at time A is skipped, while at
                            // time B its detail is fetched and saved.
                            foreach (XmlNode child in CheckSummaryNode.ChildNodes)
                            {
                                string CheckEmployeeObjectNum = "";
                                string CheckLastServiceTime = "";
                                string CheckNum = "";
                                string CheckOpenTime = "";
                                string CheckRevenueCenterObjectNum = "";
                                string CheckSeq = "";
                                string CheckTableObjectNum = "";
                                string CheckTotalDue = "";
                                foreach (XmlNode CheckDataNode in child.ChildNodes)
                                {
                                    if (CheckDataNode.Name == "CheckEmployeeObjectNum")
                                    {
                                        CheckEmployeeObjectNum = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckLastServiceTime")
                                    {
                                        CheckLastServiceTime = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckNum")
                                    {
                                        CheckNum = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckOpenTime")
                                    {
                                        CheckOpenTime = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckRevenueCenterObjectNum")
                                    {
                                        CheckRevenueCenterObjectNum = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckSeq")
                                    {
                                        CheckSeq = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckTableObjectNum")
                                    {
                                        CheckTableObjectNum = CheckDataNode.InnerText;
                                    }
                                    if (CheckDataNode.Name == "CheckTotalDue")
                                    {
                                        // Commas become dots, so "12,50" is sent as "12.50".
                                        CheckTotalDue = CheckDataNode.InnerText.Replace(",", ".");
                                    }
                                }

                                //CONTROLLO SE LO ALLA ESISTE
                                WriteToFile("CheckNum: " + CheckNum);
                                WriteToFile("CheckLastServiceTime: " + CheckLastServiceTime);
                                WriteToFile("OpenCheckSyf: " + OpenCheck);
                                // When OpenCheck is "-", the split yields one entry with no '_',
                                // nothing matches, and every check is sent.
                                string[] checkSformati = OpenCheck.Split('|');
                                WriteToFile("CheckNum2: " + CheckNum);
                                WriteToFile("CheckLastServiceTime2: " + CheckLastServiceTime);
                                int giaInviato = 0;
                                try
                                {
                                    foreach (string CurrentCheckSyf in checkSformati)
                                    {
                                        string[] check = CurrentCheckSyf.Split('_');
                                        if (check.Length > 1)
                                        {
                                            string CheckNumSYF = check[0];
                                            string CheckLastServiceTimeSYF = check[1];
                                            if (CheckNumSYF == CheckNum && CheckLastServiceTimeSYF == CheckLastServiceTime)
                                            {
                                                giaInviato = 1;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteToFile("ERRORCICLO:" + ex.Message);
                                }
                                WriteToFile("CheckNum3: " + CheckNum);
                                WriteToFile("CheckLastServiceTime3 " + CheckLastServiceTime);
                                // giaInviato 1 means this exact number/time pair is already known,
                                // so nothing is sent.
                                if (giaInviato == 1)
                                {
                                }
                                else
                                {
                                    WriteToFile("CheckNum4: " + CheckNum);
                                    WriteToFile("CheckLastServiceTime4: " + CheckLastServiceTime);
                                    string SOAPAction1 = "http://micros-hosting.com/EGateway/GetCheckDetail";

                                    // The number and sequence are escaped with
                                    // SecurityElement.Escape so that characters such as & or <
                                    // cannot break the envelope.
                                    string XmlBody1 = "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><GetCheckDetail xmlns=\"http://micros-hosting.com/EGateway/\"><ppCheckDetailFilter><CheckNumber>" + System.Security.SecurityElement.Escape(CheckNum) + "</CheckNumber><CheckSeqNumber>" + System.Security.SecurityElement.Escape(CheckSeq) + "</CheckSeqNumber></ppCheckDetailFilter><ppCheckDetailResponse /></GetCheckDetail></soap:Body></soap:Envelope>";
                                    string soapResponse1 = SendSOAPRequest(Url, SOAPAction1, XmlBody1);
                                    // A failed detail call skips only this check; the rest of the
                                    // loop continues.
                                    if (soapResponse1.StartsWith("ERROR"))
                                    {
                                        continue;
                                    }
                                    XmlDocument xdoc1 = new XmlDocument();
                                    // Insignificant whitespace is dropped while the reply loads.
                                    xdoc1.PreserveWhitespace = false;
                                    xdoc1.LoadXml(soapResponse1);
                                    XmlNamespaceManager ns1 = new XmlNamespaceManager(xdoc1.NameTable);
                                    ns1.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                                    ns1.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                                    ns1.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                                    ns1.AddNamespace("si", "http://micros-hosting.com/EGateway/");
                                    // If CheckDetail is absent, node1 is null, the InnerText
                                    // access throws, and that is logged with XmlData1 left empty.
                                    XmlNode node1 = xdoc1.SelectSingleNode("/soap:Envelope/soap:Body/si:GetCheckDetailResponse/si:ppCheckDetailResponse/si:CheckDetail", ns1);
                                    string XmlData1 = "";
                                    try
                                    {
                                        XmlData1 = node1.InnerText.Trim();
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteToFile("ERRORCICLO:" + ex.Message);
                                    }
                                    // An empty detail means nothing is saved for this check.
                                    if (XmlData1 == "")
                                    {
                                        continue;
                                    }
                                    /*PULIZIA STRINGA*/
                                    XmlData1 = XmlData1.Replace("\"", "'").Trim();
                                    // Double quotes become single quotes and line breaks are
                                    // removed; unlike the order branches, spaces are kept.
                                    XmlData1 = XmlData1.Replace("\r\n", "").Trim();
                                    XmlData1 = XmlData1.Replace("\n", "").Trim();
                                    XmlData1 = XmlData1.Replace("\r", "").Trim();
                                    ApiParameter param25 = new ApiParameter("action", "saveOpenCheck");
                                    ApiParameter param26 = new ApiParameter("IDLocation", idlocation);
                                    ApiParameter param27 = new ApiParameter("CheckEmployeeObjectNum", CheckEmployeeObjectNum);
                                    ApiParameter param28 = new ApiParameter("CheckLastServiceTime", CheckLastServiceTime);
                                    ApiParameter param29 = new ApiParameter("CheckOpenTime", CheckOpenTime);
                                    ApiParameter param30 = new ApiParameter("CheckRevenueCenterObjectNum", CheckRevenueCenterObjectNum);
                                    ApiParameter param31 = new ApiParameter("CheckSeq", CheckSeq);
                                    ApiParameter param32 = new ApiParameter("CheckTableObjectNum", CheckTableObjectNum);
                                    ApiParameter param33 = new ApiParameter("CheckTotalDue", CheckTotalDue);
                                    ApiParameter param34 = new ApiParameter("CheckNum", CheckNum);
                                    ApiParameter param35 = new ApiParameter("CheckDetail", XmlData1);
                                    ApiParameter param36 = new ApiParameter("EmployeeID", EmployeeID);

                                    // One save request per check carries all the fields collected
                                    // above together with the cleaned detail.
                                    var response_invio = doDirectRequestSyf(urlSyf, param25, param26, param27, param28, param29, param30, param31, param32, param33, param34, param35, param36);
                                }
                            }
                        }
                        else
                        {
                            // The full reply XML, with quotes swapped, is reported as the error.
                            ApiParameter param20 = new ApiParameter("action", "writeSimphonyOpenCheckError");
                            ApiParameter param21 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param22 = new ApiParameter("Error", XmlData);
                            var response_errore = doDirectRequestSyf(urlSyf, param20, param21, param22);
                        }


                        /////////////////////END GETOPENCHECK/////////////////////////////////////
                    }
                    else if (SOAPAction == "http://micros-hosting.com/EGateway/AddToExistingCheckEx")
                    {
                        // Handled like PostTransactionEx, except for the response element in the
                        // XPath; it reports through the same order success and error actions.
                        XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
                        ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                        ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        ns.AddNamespace("si", "http://micros-hosting.com/EGateway/");


                        XmlNode node = xdoc.SelectSingleNode("/soap:Envelope/soap:Body/si:AddToExistingCheckExResponse/si:pTotalsResponse/si:OperationalResult/si:Success", ns);
                        string Success = node.InnerText;
                        WriteToFile("SuccessOrdine: " + Success);
                        string XmlData = GetXMLAsString(xdoc).Replace("\"", "'").Trim();

                        /*PULIZIA STRINGA*/
                        XmlData = XmlData.Replace("\"", "'").Trim();
                        XmlData = XmlData.Replace("\r\n", "").Trim();
                        XmlData = XmlData.Replace("\n", "").Trim();
                        XmlData = XmlData.Replace("\r", "").Trim();
                        // Removes every space, as in the PostTransactionEx branch.
                        XmlData = XmlData.Replace(" ", "").Trim();

                        if (Success == "true")
                        {
                            ApiParameter param37 = new ApiParameter("action", "writeSimphonyOrderSuccess");
                            ApiParameter param38 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param39 = new ApiParameter("Response", XmlData);
                            var response_conferma = doDirectRequestSyf(urlSyf, param37, param38, param39);
                        }
                        else
                        {
                            ApiParameter param40 = new ApiParameter("action", "writeSimphonyOrderError");
                            ApiParameter param41 = new ApiParameter("IDSimphonyApi", IDSimphonyApi);
                            ApiParameter param42 = new ApiParameter("Error", XmlData);
                            var response_errore = doDirectRequestSyf(urlSyf, param40, param41, param42);
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Appends one line to a per-day log under Logs in the base directory, creating the folder
        /// and file when missing. IsDebug is re-read on every call and only "1" enables logging.
        /// The file name comes from the current culture's short date with '/' replaced by '_', so a
        /// culture using other separators keeps them as they are.
        /// </summary>
        public void WriteToFile(string Message)
        {
            string IsDebug = ConfigurationManager.AppSettings.Get("IsDebug");
            if (IsDebug == "1")
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Every message of the same calendar day goes to the same file.
                string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
                if (!File.Exists(filepath))
                {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(filepath))
                    {
                        sw.WriteLine(Message);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(filepath))
                    {
                        sw.WriteLine(Message);
                    }
                }
            }
        }
        /// <summary>
        /// Appends one line to configSYF.xml in the base directory, creating it if missing;
        /// repeated calls add lines rather than replace the content.
        /// </summary>
        public void WriteConfigFile(string Message)
        {
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\configSYF.xml";
            if (!File.Exists(filepath))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }

        /// <summary>
        /// Disposes the components container when called with disposing true, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container and sets the name the service reports to the Service
        /// Control Manager.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
