/*
 * Runs a Stream Deck plugin that talks to the Stream Deck software over a websocket and exchanges
 * camera profile requests with a separate program through files in a CamooZ6 folder under the
 * Personal special folder. Main rewrites and parses the launch arguments, then RunPlugin attaches
 * handlers to one StreamDeckConnection, starts it and loops until it disconnects. A key press
 * writes an IPC_setprofile command holding the button's selectedValue setting. Opening the
 * property inspector writes an IPC_querycams command, waits briefly, then reads the result file
 * and sends its lines to the inspector as a JSON array. The handlers and the main loop share the
 * counters, images and settings collections, each guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using CommandLine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using streamdeck_client_csharp;
using streamdeck_client_csharp.Events;

namespace CamooZESDPlugin
{
    class Program
    {
        /// <summary>
        /// Bound by the CommandLine parser; all four options are required, so if any is missing
        /// parsing fails and RunPlugin is never reached.
        /// </summary>
        public class Options
        {
            [Option("port", SetName = "port", Required = true, HelpText = "The websocket port to connect to")]
            public int Port { get; set; }

            [Option("pluginUUID", Required = true, HelpText = "The UUID of the plugin")]
            public string PluginUUID { get; set; }

            [Option("registerEvent", Required = true, HelpText = "The event triggered when the plugin is registered?")]
            public string RegisterEvent { get; set; }

            [Option("info", Required = true, HelpText = "Extra JSON launch data")]
            public string Info { get; set; }
        }

        private static void Main(string[] args)
        {
            
            // For example "-port" becomes "--port", while "--info" and argument values without a
            // leading dash are left unchanged.
            for (int i = 0; i < args.Length; i++)
            {
                //Single dash args are not supported by the CommandLine parser so we will convert to double dashes
                if (args[i].StartsWith("-") && !args[i].StartsWith("--"))
                {
                    args[i] = "-" + args[i];
                }
            }

            //Parse the command line arguments
            var parser = new CommandLine.Parser(with => 
            { 
                with.EnableDashDash = true; 
                with.CaseInsensitiveEnumValues = true;
                with.CaseSensitive = false;
                // Arguments not declared in Options are skipped rather than failing the whole
                // parse.
                with.IgnoreUnknownArguments = true;
                with.HelpWriter = Console.Error;
              } );
            var parserResult = parser.ParseArguments<Options>(args);
            // On a failed parse the errors go to Console.Error through HelpWriter, and Main simply
            // returns.
            parserResult.WithParsed(o => RunPlugin(o));  // only continue if there were valid commandline args passed by the streamdeck software
        }

        /// <summary>
        /// Debug.WriteLine is conditional on DEBUG, so these messages appear only in debug builds
        /// with a listener attached.
        /// </summary>
        static void logme(string message)
        {
            System.Diagnostics.Debug.WriteLine("##### CamooZ Streamdeck Plugin V 1.3 " + message);
        }
        private static void RunPlugin(Options options)
        {
            // The connection's handlers set these events, and the main thread waits on them below
            // to learn when the socket opens and closes.
            ManualResetEvent connectEvent = new ManualResetEvent(false);
            ManualResetEvent disconnectEvent = new ManualResetEvent(false);

            var connection = new StreamDeckConnection(options.Port, options.PluginUUID, options.RegisterEvent);
            connection.OnConnected += (sender, args) => { connectEvent.Set(); };
            connection.OnDisconnected += (sender, args) => { disconnectEvent.Set(); };
            connection.OnApplicationDidLaunch += (sender, args) =>
            {
                logme("OnApplicationDidLaunch  1.3 App Launch: " + args.Event.Payload.Application);
            };
            connection.OnApplicationDidTerminate += (sender, args) =>
            {
                logme("OnApplicationDidTerminate  1.3 App Terminate: " + args.Event.Payload.Application);
            }; ;

            // State kept per button context; entries are added on appearance and removed on
            // disappearance.
            var counters = new Dictionary<string, int>();
            var images = new List<string>();
            var settings = new Dictionary<string, JObject>();

            // Incoming messages
            connection.OnWillAppear += (sender, args) =>
            {
                switch (args.Event.Action)
                {
                    case "com.pillemann":
                        lock (counters)
                        {
                            // Each appearance of this action restarts its counter at 0, which the
                            // loop below shows as the button title.
                            counters[args.Event.Context] = 0;//-- this is the sotrage for the button context
                        }
                        break;
                    case "com.pillemann1":
                        lock (images)
                        {
                            // List.Add does not check for duplicates, so a context that appears
                            // twice is stored twice.
                            images.Add(args.Event.Context);
                        }
                        break;
                }
            };
            connection.OnSendToPlugin += (sender, args) =>
            {
                logme("OnSendToPlugin: " + args.Event.ToString());
            }; ;

            connection.OnPropertyInspectorDidAppear += (sender, args) =>
            {
                // Sends under the fixed action string given here, not the action of the event.
                SendCamProfileListToPI(connection, "com.oblador.camooz", args.Event.Context);
            }; //-- request data from CamooZ.exe


            connection.OnKeyDown += (sender, args) =>
            {
                logme("OnKeyDown");
                // With empty settings no command file is written.
                if (args.Event.Payload.Settings.Count == 0)
                {
                    logme("OnKeyDown Count == 0 RETURN");
                }
                else
                {
                    logme("OnKeyDown args.Event.Payload.Settings.Count: " + args.Event.Payload.Settings.Count.ToString());
                    logme("OnKeyDown args.Event.Payload.Settings: " + args.Event.Payload.Settings.ToString());
                    logme("OnKeyDown args.Event.Payload.SettingsFirst: " + args.Event.Payload.Settings.First?.ToString());
                    // Non-empty settings are expected to hold a selectedValue entry, which is
                    // written verbatim after camdata=.
                    logme("OnKeyDown args.Event.Payload.SettingsSelectedValue: " + args.Event.Payload.Settings["selectedValue"].ToString());

                    string SettingsSelectedValue = args.Event.Payload.Settings["selectedValue"].ToString();
                    
                    string apppath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    Directory.CreateDirectory(Path.Combine(apppath, "CamooZ6"));
                    // Same path that SendCamProfileListToPI writes to; File.Create truncates it,
                    // so only the latest command remains for the other program to read.
                    string cmdfilepath = Path.Combine(apppath, "CamooZ6", "command.cmf");

                    using (var fs = File.Create(cmdfilepath))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.WriteLine("[IPC]");
                            sw.WriteLine("command=IPC_setprofile");
                            sw.WriteLine("camdata=" + SettingsSelectedValue);
                            sw.Close();
                        }
                    }
                }
            };
            

            // Persistent data handling
            connection.OnDidReceiveSettings += (sender, args) =>
            {
                var action = args.Event.Action;

                switch (action)
                {
                    case "com.pillemann":
                        lock (settings)
                        {
                        }
                        break;
                }
            };

            // On WillDisappear, remove the key from the Counters
            connection.OnWillDisappear += (sender, args) =>
            {
                lock (counters)
                {
                    if (counters.ContainsKey(args.Event.Context))
                    {
                        counters.Remove(args.Event.Context);
                    }
                }

                lock (images)
                {
                    if (images.Contains(args.Event.Context))
                    {
                        images.Remove(args.Event.Context);
                    }
                }

                lock (settings)
                {
                    if (settings.ContainsKey(args.Event.Context))
                    {
                        settings.Remove(args.Event.Context);
                    }
                }
            };


            // This starts the connection to the stream deck software.
            connection.Run();
            // If the connection does not open within 10 seconds, RunPlugin returns and the process
            // ends.
            if (connectEvent.WaitOne(TimeSpan.FromSeconds(10)))
            {//--- start up
                // Each pass waits up to one second for the disconnect signal, so the loop ticks
                // about once a second until the socket closes.
                while (!disconnectEvent.WaitOne(TimeSpan.FromMilliseconds(1000)))
                {
                    lock (counters)
                    {
                        // ToArray takes a snapshot, because writing counters[pair.Key] while
                        // enumerating the dictionary itself would throw. A context at 0 shows "0"
                        // on this tick and "1" on the next.
                        foreach (var pair in counters.ToArray())
                        {
                            // The returned task is not awaited, so the loop does not wait for the
                            // title update to finish.
                            connection.SetTitleAsync(pair.Value.ToString(), pair.Key, SDKTarget.HardwareAndSoftware);
                            counters[pair.Key]++;
                        }
                    }

                    lock (images)
                    {
                        foreach (var item in images)
                        {
                        }
                        // The list is emptied on every tick, so a context stays in it for one pass
                        // at most.
                        images.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Asks the other program for its camera profiles through command.cmf, reads the answer
        /// from queryresult.qrs and sends it to the property inspector as {'CamProfile':[...]};
        /// with no answer file it sends a single message entry asking the user to start CamooZ.exe.
        /// </summary>
        public static void SendCamProfileListToPI(StreamDeckConnection connection, string action, string context)
        {
            string jsondata;
            string output = string.Empty;
			JObject jsonObj = new JObject();
			
            try
            {
                string apppath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                Directory.CreateDirectory(Path.Combine(apppath, "CamooZ6"));
                string cmdfilepath = Path.Combine(apppath, "CamooZ6", "command.cmf");

                using (var fs = File.Create(cmdfilepath))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine("[IPC]");
                        sw.WriteLine("command=IPC_querycams");
                        sw.Close();
                    }
                }
                // Fixed 200 ms pause for the other program to write its result; if the file is not
                // there by then, the fallback message is sent instead.
                System.Threading.Thread.Sleep(200);
                logme("SendCamProfileListToPI path: " + apppath);
                string pathString = Path.Combine(apppath, "CamooZ6", "queryresult.qrs");
                if (System.IO.File.Exists(pathString))
                {
                    var lines = File.ReadLines(pathString);
                    foreach (var line in lines)
                    {
                        // Each line becomes a JSON string, quotes and backslashes escaped, followed
                        // by a comma. For example, lines A and B give "A","B", after the trailing
                        // comma is trimmed.
                        output = output + JsonConvert.ToString(line) + ",";
                        logme("SendCamProfileListToPI camEntry: " + line);
                    }

                // Only the trim is conditional: the delete below runs whenever the result file
                // existed, so the same answer is not read again on the next request.
                if (output.Length > 0)
                    output = output.Substring(0, output.Length - 1); //--- remove last comma
                    File.Delete(pathString);
                }
                else
                {
                    logme("SendCamProfileListToPI File not found: " + pathString);
                    // Kept in single quotes so that it parses as the array's only string element.
                    output = "'Please start CamooZ.exe!'";
                }
                logme("SendCamProfileListToPI output: " + output);

                // With A and B this yields {'CamProfile':["A","B"]}, and an empty file yields an
                // empty array. JObject.Parse accepts the single quotes of the key and the fallback.
                jsondata = "{" + @"'CamProfile':[" + output + "]" + "}";
                logme("SendCamProfileListToPI jsonData: " + jsondata);

                // A malformed result makes Parse throw, which the catch below handles.
                jsonObj = JObject.Parse(jsondata); 
                connection.SendToPropertyInspectorAsync(action, jsonObj, context);//-- jsonData
            }
            catch (Exception e)
            {
                // Any file or parse error is only logged; the inspector then gets no message for
                // this request.
                logme("SendCamProfileListToPI Execption: " + e.Message);
            }
        }

    }
}
