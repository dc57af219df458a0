/*
 * Drives ConsoleSocketIPCChannel without a network. Messages reach it either through InjectMessage
 * or as events raised on the clsCommunications object that ConnectToConsole creates. That object
 * is loaded from Communications.dll under the folder named by the ProgramFiles(x86) variable. raw
 * records each string the channel passes to its raw callback. handled records every packet routed
 * to registered callbacks as "Message Data RequestID".
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AuraVSCommunications;
using Xunit;

namespace AuraVSCommunications.Tests
{
    public class ConsoleSocketIPCChannelTests
    {
        readonly List<string> raw = new List<string>();
        readonly List<string> handled = new List<string>();

        ConsoleSocketIPCChannel Channel(params string[] args)
        {
            // Arguments: the application, the raw-string callback and the command-line arguments,
            // of which only "/p:" ones matter in these tests.
            var channel = new ConsoleSocketIPCChannel(AuraVSApplications.IES_AuraGraph, raw.Add, args);
            foreach (AuraVSMessages message in Enum.GetValues(typeof(AuraVSMessages)))
            {
                channel.RegisterCallbackForMessage(message, packet => handled.Add(packet.Message + " " + packet.Data + " " + packet.RequestID));
            }
            return channel;
        }

        /// <summary>
        /// Connects the channel to the stand-in that the build placed under "Torranor Energy Suite"
        /// in the test folder, and returns the instance that ConnectToConsole created.
        /// </summary>
        static dynamic ConnectToStandIn(ConsoleSocketIPCChannel channel)
        {
            // The variable is process-wide, so each test that loads a console sets it itself;
            // parallel runs are disabled for the assembly.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", AppDomain.CurrentDomain.BaseDirectory);
            channel.ConnectToConsole();
            var standIn = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "Communications");
            // The tests have no compile-time reference to Communications, so Last is read by
            // reflection and used through dynamic.
            return standIn.GetType("Communications.clsCommunications").GetField("Last").GetValue(null);
        }

        [Fact]
        public void InjectedMessagesReachTheCallbacksOfTheirMessage()
        {
            var channel = new ConsoleSocketIPCChannel("AuraSim", raw.Add, new string[0]);
            Action<AuraVSPacket> data = packet => handled.Add("data " + packet.Data);
            channel.RegisterCallbackForMessage(AuraVSMessages.Data, data);
            // With the callback registered twice, DATA:1 is handled twice. After one Unregister,
            // DATA:2 is handled once, so only one registration was removed.
            channel.RegisterCallbackForMessage(AuraVSMessages.Data, data);
            channel.RegisterCallbackForMessage(AuraVSMessages.None, packet => handled.Add("none " + packet.Data));
            channel.RegisterCallbackForMessage(AuraVSMessages.Gen, packet => handled.Add("gen " + packet.Data));

            channel.InjectMessage("DATA:1");
            channel.UnregisterCallbackForMessage(AuraVSMessages.Data, data);
            // The unknown HELLO maps to None with data "3", and raw gets null for it.
            channel.InjectMessage("HELLO:3");
            // Injecting a bare message yields empty data, hence "gen ".
            channel.InjectMessage(AuraVSMessages.Gen);
            channel.InjectMessage(new AuraVSPacket { Message = AuraVSMessages.Data, Data = "2" });

            Assert.Equal(new[] { "data 1", "data 1", "none 3", "gen ", "data 2" }, handled);
            Assert.Equal(new[] { "DATA", null, "GEN", "DATA" }, raw);
            Assert.Equal("DATA:2", channel.GetLastMessage());
        }

        [Fact]
        public void ConsoleEventsArriveAsMessages()
        {
            var channel = Channel("/x", "/p:user");
            dynamic console = ConnectToStandIn(channel);
            // The whole "/p:user" argument is passed as the user account; "/x" is ignored, and the
            // product is "IESAuraCloud".
            Assert.Equal(new[] { "initialize|IESAuraCloud|IES_AuraGraph|/p:user|False" }, (List<string>)console.Calls);

            // The data event becomes a Data packet whose RequestID is the user index 3. raw
            // receives both the data "IDF" and "DATA".
            console.RaiseDataReceived("IDF", 3);
            console.RaiseCloseApp();
            console.RaiseCreateReport();
            // The quality numbers 0, 1 and 2 match GraphicsQuality Low, Medium and High and become
            // L, M and H; 7 is out of range and becomes "?".
            foreach (int quality in new[] { 0, 1, 2, 7 })
            {
                console.RaiseGraphicsQualityChanged(quality);
            }

            Assert.Equal(new[]
            {
                "Data IDF 3", "AppEnd  0", "Gen  0",
                "Custom GFX_QUALITY:L 0", "Custom GFX_QUALITY:M 0", "Custom GFX_QUALITY:H 0", "Custom GFX_QUALITY:? 0"
            }, handled);
            Assert.Equal(new[] { "IDF", "DATA", "APP-END", "GEN", "CUSTOM", "CUSTOM", "CUSTOM", "CUSTOM" }, raw);
            Assert.Equal("CUSTOM:GFX_QUALITY:?", channel.GetLastMessage());
        }

        [Fact]
        public void WithoutProfileArgumentNothingIsLoaded()
        {
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", "/no/such/folder");
            // Without a "/p:" argument nothing is loaded, so the missing folder is harmless; with
            // one, loading fails with FileNotFoundException.
            Channel("/x").ConnectToConsole();
            Assert.Throws<System.IO.FileNotFoundException>(() => Channel("/p:user").ConnectToConsole());
        }

        [Fact]
        public void SentMessagesReachTheConsole()
        {
            var channel = Channel("/p:user");
            dynamic console = ConnectToStandIn(channel);
            foreach (var message in new[] { AuraVSMessages.Unload, AuraVSMessages.RC, AuraVSMessages.RCU,
                AuraVSMessages.SwitchToHighGFX, AuraVSMessages.SwitchToMedGFX, AuraVSMessages.SwitchToLowGFX })
            {
                channel.SendMessage(message);
            }

            // Six messages produce seven console calls. The graphics requests map to 2, 1 and 0,
            // and Skip(1) drops the initialize call.
            Assert.Equal(new[]
            {
                "appClosed", "reportGenerated", "reportGenerated", "appClosed",
                "changeGraphicsQuality|2", "changeGraphicsQuality|1", "changeGraphicsQuality|0"
            }, ((List<string>)console.Calls).Skip(1));
        }

        [Fact]
        public void GraphicsRequestsAreSkippedWhenTheConsoleLacksThem()
        {
            // A console component of version 2 without changeGraphicsQuality, compiled here.
            string folder = Path.Combine(Path.GetTempPath(), "ConsoleWithoutGraphics");
            Directory.CreateDirectory(Path.Combine(folder, "Torranor Energy Suite"));
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(folder, "NoGraphics.dll") },
                "[assembly: System.Reflection.AssemblyVersion(\"2.0.0.0\")] namespace Communications { public class clsCommunications {"
                + " public event System.Action<string> communication_OnError; public event System.Action communication_CloseApp, communication_CreateReport;"
                + " public event System.Action<string, int> communication_DataReceived; public void initialize(string p, string a, string u, bool f) { } } }");
            Assert.False(compiled.Errors.HasErrors);
            File.Copy(compiled.PathToAssembly, Path.Combine(folder, "Torranor Energy Suite", "Communications.dll"), true);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", folder);

            var channel = Channel("/p:user");
            channel.ConnectToConsole();
            // There is no assertion: the test passes if sending a graphics request to this console
            // does not throw.
            channel.SendMessage(AuraVSMessages.SwitchToHighGFX);
        }
    }
}
