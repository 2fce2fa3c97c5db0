using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Xunit;

namespace TelsaZa.Tests
{
    // Service1 as the service host runs it.
    public class ServiceTests
    {
        static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";

        static object Call(Service1 service, string method, params object[] args)
        {
            return typeof(Service1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        [Fact]
        public void StartArmsTheTimerAndStartAndStopAreLogged()
        {
            Service1 service = new Service1();
            Call(service, "OnStart", (object)new string[0]);
            Timer timer = (Timer)typeof(Service1).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.True(timer.Enabled);
            timer.Stop();
            Assert.Equal(30000, timer.Interval);
            Call(service, "OnStop");
            string[] log = File.ReadAllLines(LogPath);
            Assert.StartsWith("Service is started at ", log[log.Length - 2]);
            Assert.StartsWith("Service is stopped at ", log[log.Length - 1]);
        }

        [Fact]
        public void NothingIsLoggedWhenIsDebugIsNot1()
        {
            string config = AppDomain.CurrentDomain.BaseDirectory + "/NoDebug.config";
            File.WriteAllText(config, "<configuration><appSettings><add key='IsDebug' value='0' /></appSettings></configuration>");
            AppDomain noDebug = AppDomain.CreateDomain("NoDebug", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            new Service1().WriteToFile("written");
            ((Service1)noDebug.CreateInstanceAndUnwrap(typeof(Service1).Assembly.FullName, typeof(Service1).FullName)).WriteToFile("not written");
            AppDomain.Unload(noDebug);
            Assert.Equal("written", File.ReadAllLines(LogPath).Last());
        }

        [Fact]
        public void WriteConfigFileCreatesThenAppends()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\configSYF.xml";
            File.Delete(path);
            new Service1().WriteConfigFile("<first />");
            new Service1().WriteConfigFile("<second />");
            Assert.Equal(new[] { "<first />", "<second />" }, File.ReadAllLines(path));
        }
    }
}
