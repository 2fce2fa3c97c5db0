/*
 * Drives Service1 through reflection on its non-public OnStart, OnStop and OnElapsedTime and
 * checks what it leaves behind, against loopback HTTP listeners started from Stubs.Program.Serve.
 * A static constructor starts three listeners once per process: SYF on port 18090 with an
 * adjustable delay, Simphony on 18091, and a second Simphony address on 18092 that shares the same
 * checks but throws on GetCheckDetail. Queue replaces Syf.Data with the requests and open checks
 * of one test, and Poll then runs one tick on a fresh Service1. Results are read from the fields
 * SyfServer sets on each queued request (Progressed, writeSimphony…) and from the OpenChecks it
 * keeps. Syf, Simphony and SyfDelay are static and shared by every test, so tests that count
 * checks clear Simphony.Checks first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using Timer = System.Timers.Timer;

namespace TelsaZa.Tests
{
    // Service1 as the service host runs it; its poll goes to the SYF replacement and the Simphony stand-in of stubs/.
    public class ServiceTests
    {
        /// <summary>
        /// Default Url of each queued request; it is the address the test expects the service to
        /// send that request to.
        /// </summary>
        const string SimphonyUrl = "http://127.0.0.1:18091/";
        // The same EGateway, failing every GetCheckDetail call.
        const string FailingDetailUrl = "http://127.0.0.1:18092/";
        /// <summary>
        /// Milliseconds each SYF call sleeps before it answers; volatile because the listener
        /// thread reads it while the test thread writes it.
        /// </summary>
        static volatile int SyfDelay = 0;
        /// <summary>
        /// Starts with null data, so Queue must set Data before the service polls; otherwise Handle
        /// fails when it reads Data["Requests"].
        /// </summary>
        static readonly SyfServer Syf = new SyfServer(null);
        static readonly SimphonyServer Simphony = new SimphonyServer();
        /// <summary>
        /// The daily log file that the tests read; slashes in the short date become underscores,
        /// and because the culture sets the date format, any other separator stays as it is.
        /// </summary>
        static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";

        /// <summary>
        /// The listeners run on background threads for the life of the test process, so they are
        /// started here, only once.
        /// </summary>
        static ServiceTests()
        {
            // Wraps the SYF handler so that the timer test can make every SYF call, and so every
            // tick, last longer than the timer interval.
            Stubs.Program.Serve("http://127.0.0.1:18090/", (action, body) => { Thread.Sleep(SyfDelay); return Syf.Handle(action, body); });
            Stubs.Program.Serve(SimphonyUrl, Simphony.Handle);
            // Serve turns the exception into HTTP 500 with the text "down"; every other action
            // reaches the same Simphony instance.
            Stubs.Program.Serve(FailingDetailUrl, (action, body) => action.Contains("GetCheckDetail") ? throw new InvalidOperationException("down") : Simphony.Handle(action, body));
        }

        /// <summary>
        /// Finds a private instance method by name; an exception thrown inside it arrives wrapped
        /// in TargetInvocationException.
        /// </summary>
        static object Call(Service1 service, string method, params object[] args)
        {
            return typeof(Service1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        /// <summary>
        /// Builds one queued row for location 1 and employee 5; for example, action
        /// GetOpenChecksByRVC puts the body inside a GetOpenChecksByRVC element in the EGateway
        /// namespace within a SOAP envelope.
        /// </summary>
        static JObject Request(string action, string body, string url = SimphonyUrl)
        {
            return new JObject
            {
                ["IDLocation"] = "1",
                ["EmployeeID"] = "5",
                ["SOAPAction"] = "http://micros-hosting.com/EGateway/" + action,
                ["Url"] = url,
                ["XmlBody"] = "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body><" + action + " xmlns='http://micros-hosting.com/EGateway/'>" + body + "</" + action + "></soap:Body></soap:Envelope>",
            };
        }

        // Queues the given requests in SYF, which holds the given open checks.
        static void Queue(JArray openChecks, params JObject[] requests)
        {
            // IDs run 1..n in argument order, and SyfServer matches each write-back by
            // IDSimphonyApi, so the i-th result belongs to the i-th argument.
            for (int i = 0; i < requests.Length; i++)
                requests[i]["IDSimphonyApi"] = (i + 1).ToString();
            // Replaces all the data, so a previous test's requests and checks are gone, and no
            // request has Progressed set, so every request is queued.
            Syf.Data = new JObject { ["Requests"] = new JArray(requests), ["OpenChecks"] = openChecks };
        }

        // One tick of the service's timer, with the given requests queued and the given open checks held by SYF.
        static JArray Poll(JArray openChecks, params JObject[] requests)
        {
            Queue(openChecks, requests);
            // Uses a fresh Service1 and passes two nulls as the method's arguments.
            Call(new Service1(), "OnElapsedTime", null, null);
            // The array that SyfServer fills in as the service writes back.
            return (JArray)Syf.Data["Requests"];
        }

        [Fact]
        public void StartArmsTheTimerAndStartAndStopAreLogged()
        {
            Service1 service = new Service1();
            Call(service, "OnStart", (object)new string[0]);
            Timer timer = (Timer)typeof(Service1).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.True(timer.Enabled);
            // Stops the 30-second timer at once so that it cannot fire during the rest of the
            // test.
            timer.Stop();
            Assert.Equal(30000, timer.Interval);
            Call(service, "OnStop");
            // Start and stop must be the last two lines, so nothing may write to the log between
            // OnStart and OnStop.
            string[] log = File.ReadAllLines(LogPath);
            Assert.StartsWith("Service is started at ", log[log.Length - 2]);
            Assert.StartsWith("Service is stopped at ", log[log.Length - 1]);

            // A tick that outlasts the interval is not overlapped by the next one: the queued order reaches Simphony once.
            Poll(new JArray()); // a first tick, so its one-time start-up cost does not blur the timing below
            Simphony.Checks.Clear();
            Queue(new JArray(), Request("PostTransactionEx", "<CheckRevenueCenterObjectNum>1</CheckRevenueCenterObjectNum><MiObjectNum>101</MiObjectNum>"));
            // Ticks fire about 200 ms and 400 ms after Start, but the first tick's first SYF call
            // alone takes 300 ms, so the second tick starts before the first has taken the order
            // off the queue; if the two overlapped, the order would be posted twice.
            SyfDelay = 300;
            timer.Interval = 200;
            timer.Start();
            Thread.Sleep(500);
            // Dispose only stops further ticks; the long sleep lets a tick still waiting on 300 ms
            // SYF calls finish before the checks are counted.
            timer.Dispose();
            Thread.Sleep(3500);
            // Later tests expect SYF calls to be answered without delay.
            SyfDelay = 0;
            Assert.Single(Simphony.Checks);
        }

        [Fact]
        public void NothingIsLoggedWhenIsDebugIsNot1()
        {
            string config = AppDomain.CurrentDomain.BaseDirectory + "/NoDebug.config";
            File.WriteAllText(config, "<configuration><appSettings><add key='IsDebug' value='0' /></appSettings></configuration>");
            // Service1 is a ServiceBase, and so a MarshalByRefObject, so the instance below lives
            // in the new domain and reads its IsDebug=0 configuration, while the first instance
            // reads the test's own.
            AppDomain noDebug = AppDomain.CreateDomain("NoDebug", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            new Service1().WriteToFile("written");
            ((Service1)noDebug.CreateInstanceAndUnwrap(typeof(Service1).Assembly.FullName, typeof(Service1).FullName)).WriteToFile("not written");
            AppDomain.Unload(noDebug);
            // A line written from the second domain would come after "written", so the last line
            // shows that it wrote nothing.
            Assert.Equal("written", File.ReadAllLines(LogPath).Last());
        }

        [Fact]
        public void WriteConfigFileCreatesThenAppends()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\configSYF.xml";
            // Deletes the file so that the first call has to create it and the second has to
            // append to it.
            File.Delete(path);
            new Service1().WriteConfigFile("<first />");
            new Service1().WriteConfigFile("<second />");
            Assert.Equal(new[] { "<first />", "<second />" }, File.ReadAllLines(path));
        }

        [Fact]
        public void TransportFailureIsWrittenBackAsError()
        {
            // Nothing listens on port 18099, so the call to Simphony fails; the request must still
            // be taken off the queue, and an error must be written back.
            JArray requests = Poll(new JArray(), Request("PostTransactionEx", "", "http://127.0.0.1:18099/"));
            Assert.True((bool)requests[0]["Progressed"]);
            Assert.StartsWith("ERROR:", (string)requests[0]["writeSimphonyError"]);
        }

        [Fact]
        public void ConfigurationInfoIsWrittenBackAsResponseOrError()
        {
            // MenuItemDefinitions gets a successful answer, whose menu XML is written back as the
            // response; Taxes gets a failed OperationalResult, whose message is written back as
            // the error.
            JArray requests = Poll(new JArray(),
                Request("GetConfigurationInfo", "<ConfigurationInfoType>MenuItemDefinitions</ConfigurationInfoType>"),
                Request("GetConfigurationInfo", "<ConfigurationInfoType>Taxes</ConfigurationInfoType>"));
            Assert.StartsWith("<MenuItems><MenuItem ObjectNum=\"101\" Name=\"Margherita\" Price=\"7.50\" />", (string)requests[0]["writeSimphonyResponse"]);
            Assert.Equal("Configuration info type Taxes not available", (string)requests[1]["writeSimphonyError"]);
        }

        [Fact]
        public void OrdersAndAdditionsAreWrittenBackAsSuccessOrError()
        {
            // With no checks, the new check gets Seq 1 and Num 1001, from Count+1 and Count+1001.
            Simphony.Checks.Clear();
            JArray requests = Poll(new JArray(),
                Request("PostTransactionEx", "<CheckRevenueCenterObjectNum>1</CheckRevenueCenterObjectNum><MiObjectNum>101</MiObjectNum>"),
                Request("PostTransactionEx", "<CheckRevenueCenterObjectNum>1</CheckRevenueCenterObjectNum><MiObjectNum>999</MiObjectNum>"),
                Request("AddToExistingCheckEx", "<CheckSeq>1</CheckSeq><MiObjectNum>202</MiObjectNum>"),
                Request("AddToExistingCheckEx", "<CheckSeq>7</CheckSeq><MiObjectNum>202</MiObjectNum>"));
            // The expected texts have no spaces, as in Menuitem999notfound, so they match only a
            // written-back answer whose whitespace is gone.
            Assert.StartsWith("<soap:Envelopexmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body><PostTransactionExResponse", (string)requests[0]["writeSimphonyOrderSuccess"]);
            Assert.Contains("<CheckNum>1001</CheckNum><CheckSeq>1</CheckSeq><TotalsTotalDue>7.50</TotalsTotalDue>", (string)requests[0]["writeSimphonyOrderSuccess"]);
            Assert.Contains("<ErrorMessage>Menuitem999notfound</ErrorMessage>", (string)requests[1]["writeSimphonyOrderError"]);
            // Item 202 at 4.00 added to check 1, which holds 7.50, gives 11.50; the failed post
            // with item 999 added no check, so Seq 1 still names it.
            Assert.Contains("<TotalsTotalDue>11.50</TotalsTotalDue>", (string)requests[2]["writeSimphonyOrderSuccess"]);
            Assert.Contains("<ErrorMessage>Check7notfound</ErrorMessage>", (string)requests[3]["writeSimphonyOrderError"]);
        }

        [Fact]
        public void OpenCheckSyncSavesNewAndChangedChecksClosesGoneOnesAndWritesErrors()
        {
            // Checks 1001-1003 are in revenue center 1, each with item 102 (8.50), and check n's
            // last service time ends at minute n.
            Simphony.Checks.Clear();
            foreach (string n in new[] { "1", "2", "3" })
                Simphony.Checks.Add(new SimphonyServer.Check { Seq = n, Num = "100" + n, RevenueCenter = "1", Employee = "5", Table = "4", LastServiceTime = "2026-12-11T12:0" + n + ":00", Items = { "102" } });
            // SYF holds 1001 with an older time (changed), 1002 with the same time and an earlier
            // detail (unchanged), and 99, which Simphony no longer has (gone).
            JArray held = new JArray(
                new JObject { ["IDLocation"] = "1", ["CheckNum"] = "1001", ["CheckLastServiceTime"] = "2026-12-11T11:00:00" },
                new JObject { ["IDLocation"] = "1", ["CheckNum"] = "1002", ["CheckLastServiceTime"] = "2026-12-11T12:02:00", ["CheckDetail"] = "sent before" },
                new JObject { ["IDLocation"] = "1", ["CheckNum"] = "99", ["CheckLastServiceTime"] = "2026-12-01T20:00:00" });
            // A failed GetCheckDetail call skips that check and stops neither the sync nor the queue.
            JArray requests = Poll(held, Request("GetOpenChecksByRVC", "<RVCObjectNum>1</RVCObjectNum>", FailingDetailUrl),
                Request("GetOpenChecksByRVC", "<RVCObjectNum>1</RVCObjectNum>"), Request("GetOpenChecksByRVC", "<RVCObjectNum>9</RVCObjectNum>"));
            // Sorted because saving a check removes it and adds it again at the end of the array.
            JToken[] checks = Syf.Data["OpenChecks"].OrderBy(c => (string)c["CheckNum"]).ToArray();
            // 99 must be closed, and 1003 must be added.
            Assert.Equal(new[] { "1001", "1002", "1003" }, checks.Select(c => (string)c["CheckNum"]));
            Assert.Equal("2026-12-11T12:01:00", (string)checks[0]["CheckLastServiceTime"]);
            Assert.Equal("<Check Num='1001' Table='4' TotalDue='8.50'><MenuItem ObjectNum='102' Name='Diavola' Price='8.50' /></Check>", (string)checks[0]["CheckDetail"]);
            // An unchanged check must not be saved again, so its old detail stays.
            Assert.Equal("sent before", (string)checks[1]["CheckDetail"]);
            Assert.Equal(new[] { "3", "5", "8.50", "1" }, new[] { "CheckSeq", "EmployeeID", "CheckTotalDue", "CheckRevenueCenterObjectNum" }.Select(k => (string)checks[2][k]));
            // Revenue center 9 gives a failed answer, which must be written back as this request's
            // open-check error.
            Assert.Contains("<ErrorMessage>Revenue center 9 not found</ErrorMessage>", (string)requests[2]["writeSimphonyOpenCheckError"]);
        }
    }
}
