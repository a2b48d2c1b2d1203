using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // The built plugin under the built Stream Deck stand-in, with a HOME of its own.
    sealed class Host : IDisposable
    {
        /// <summary>
        /// Each Host gets a new temporary folder, so one test's camera files never reach another,
        /// and Dispose deletes it with all its contents.
        /// </summary>
        public readonly string Home = Directory.CreateTempSubdirectory().FullName;
        public string Errors;
        private readonly Process process;
        private readonly BlockingCollection<JObject> messages = new BlockingCollection<JObject>();

        public Host()
        {
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "StreamDeck.dll"));
            start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            start.Environment["HOME"] = Home;
            process = Process.Start(start);
            // Each output line is one whole plugin message. Null data means the output has ended,
            // and completing the queue lets the drain in End finish instead of blocking.
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                {
                    messages.CompleteAdding();
                }
                else
                {
                    messages.Add(JObject.Parse(e.Data));
                }
            };
            process.BeginOutputReadLine();
        }

        public string CamFile(string name) => Path.Combine(Home, "Documents", "CamooZ6", name);

        public void Send(string evt, string action, string context, string settings = "{}")
        {
            process.StandardInput.WriteLine(JObject.Parse($"{{'event':'{evt}','action':'{action}','context':'{context}','device':'d1','payload':{{'settings':{settings}}}}}").ToString(Formatting.None));
        }

        public JObject Next()
        {
            Assert.True(messages.TryTake(out var message, 5000), "no message came");
            return message;
        }

        // Ends the stand-in's input and returns the messages that came after the last Next.
        public List<JObject> End()
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(10000), "the plugin did not end");
            // The parameterless WaitForExit also waits until the redirected output has been read
            // to its end, so the queue is complete before it is drained below.
            process.WaitForExit();
            Errors = process.StandardError.ReadToEnd();
            Assert.Equal(0, process.ExitCode);
            return messages.GetConsumingEnumerable().ToList();
        }

        public void Dispose()
        {
            process.Kill(true);
            Directory.Delete(Home, true);
        }
    }

    public class PluginTests
    {
        private static void AssertMessage(string expected, JObject actual)
        {
            Assert.True(JToken.DeepEquals(JObject.Parse(expected), actual), actual.ToString());
        }

        [Fact]
        public void Start_RegistersWithItsArgumentsAndEndsWhenTheHostCloses()
        {
            using var host = new Host();
            var registration = host.Next();
            Assert.Empty(host.End());
            Assert.Equal("registerPlugin", (string)registration["event"]);
            Assert.Contains("-pluginUUID " + registration["uuid"] + " -registerEvent registerPlugin ", host.Errors);
        }

        [Fact]
        public void Start_WithoutArgumentsEndsAtOnceWithTheHelp()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll")) { RedirectStandardError = true };
            using var plugin = Process.Start(start);
            // Standard error is read to its end before the wait, so a full pipe can't stall the
            // process.
            string errors = plugin.StandardError.ReadToEnd();
            Assert.True(plugin.WaitForExit(5000));
            Assert.Contains("Required option 'port' is missing", errors);
        }

        [Fact]
        public void Counter_CountsOnceASecondUntilTheKeyDisappears()
        {
            using var host = new Host();
            host.Next();
            host.Send("willAppear", "com.pillemann", "key1");
            AssertMessage("{'event':'setTitle','context':'key1','payload':{'title':'0','target':0}}", host.Next());
            AssertMessage("{'event':'setTitle','context':'key1','payload':{'title':'1','target':0}}", host.Next());
            host.Send("willDisappear", "com.pillemann", "key1");
            // The 1500 ms pause gives a counter that kept running after willDisappear time to send
            // another title, which End would then return and fail the check.
            Thread.Sleep(1500);
            Assert.Empty(host.End());
        }

        [Fact]
        public void ProfileList_SendsTheCameraAppsAnswerOrTheFallback()
        {
            using var host = new Host();
            host.Next();
            host.Send("propertyInspectorDidAppear", "com.oblador.camooz", "key2");
            // No queryresult.qrs exists yet, so the answer is the one-entry fallback list.
            AssertMessage("{'event':'sendToPropertyInspector','action':'com.oblador.camooz','context':'key2','payload':{'CamProfile':['Please start CamooZ.exe!']}}", host.Next());

            // This plays the camera app's answer. The plugin must send these names in file order,
            // leave its query in command.cmf and delete the answer file.
            File.WriteAllLines(host.CamFile("queryresult.qrs"), new[] { "Studio", "Night mode", "Dad's room" });
            host.Send("propertyInspectorDidAppear", "com.oblador.camooz", "key2");
            AssertMessage("{'event':'sendToPropertyInspector','action':'com.oblador.camooz','context':'key2','payload':{'CamProfile':['Studio','Night mode',\"Dad's room\"]}}", host.Next());
            Assert.Equal(new[] { "[IPC]", "command=IPC_querycams" }, File.ReadAllLines(host.CamFile("command.cmf")));
            Assert.False(File.Exists(host.CamFile("queryresult.qrs")));
            Assert.Empty(host.End());
        }

        [Fact]
        public void ProfileKey_WritesTheSelectedProfileAndNothingWithoutSettings()
        {
            using (var host = new Host())
            {
                // No Next here: the registration message stays queued and End returns it
                // unchecked. With empty settings, keyDown must write no command.cmf.
                host.Send("keyDown", "com.oblador.camooz", "key3");
                host.End();
                Assert.False(File.Exists(host.CamFile("command.cmf")));
            }
            using (var host = new Host())
            {
                host.Send("keyDown", "com.oblador.camooz", "key3", "{'selectedValue':'Night mode'}");
                host.End();
                Assert.Equal(new[] { "[IPC]", "command=IPC_setprofile", "camdata=Night mode" }, File.ReadAllLines(host.CamFile("command.cmf")));
            }
        }
    }
}
