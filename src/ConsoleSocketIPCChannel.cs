/*
 * Links a console-side application to an external Communications.dll, loaded by reflection from
 * the Program Files (x86) folder, and dispatches incoming messages to callbacks registered for
 * each AuraVSMessages value. The component's data, close, create-report and graphics-quality
 * events become AuraVSPacket values and go through HandleMessage. HandleMessage stores the last
 * message as text, reports the message name to the raw-data callback, and calls every callback
 * registered for that message. SendMessage turns a few outgoing messages into calls on component
 * methods that ConnectToConsole captures as delegates, so sending does nothing until a connection
 * has been made. InjectMessage uses the same dispatch path without any component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AuraVSCommunications
{
    /// <summary>
    /// A channel for communication that converts the incoming messages to their appropriate in memory versions and dispatches them
    /// to the registered callbacks.  This class also allows the console side applications to send messages back to Aura.
    /// </summary>
    public class ConsoleSocketIPCChannel : IConsoleCommunications
    {
        /// <summary>
        /// Starts empty; HandleMessage replaces it with the "NAME:data" text of each dispatched
        /// packet.
        /// </summary>
        string _lastMessage = "";
        /// <summary>
        /// Maps each message to its callbacks in registration order.
        /// </summary>
        private Dictionary<AuraVSMessages, List<Action<AuraVSPacket>>> _eventDir = new Dictionary<AuraVSMessages,List<Action<AuraVSPacket>>>();
        /// <summary>
        /// Optional; every use checks it for null.
        /// </summary>
        private Action<string> _rawDataReceived;
        private string _applicationName;
        /// <summary>
        /// Searched by ConnectToConsole for the first argument starting with "/p:".
        /// </summary>
        private string[] _args;

        /// <summary>
        /// These three delegates are set only by ConnectToConsole and stay null until it succeeds;
        /// SendMessage skips any that are null.
        /// </summary>
        private Action Communications_AppClosed;
        private Action Communications_ReportGenerated;
        private Action<int> Communications_ChangeGraphicsQuality;
        /// <summary>
        /// Turns the enum into a name with AuraVSUtilities.GetApplicationName and passes that name
        /// to the string constructor.
        /// </summary>
        public ConsoleSocketIPCChannel(AuraVSApplications application, Action<string> rawDataReceived, string[] args) :
            this(AuraVSUtilities.GetApplicationName(application), rawDataReceived, args)
        {
        }

        public ConsoleSocketIPCChannel(string application, Action<string> rawDataReceived, string[] args)
        {
            _args = args;
            _applicationName = application;
            _rawDataReceived = rawDataReceived;
        }

        /// <summary>
        /// Registering the same callback twice makes it run twice for each message.
        /// </summary>
        public void RegisterCallbackForMessage(AuraVSMessages msg, Action<AuraVSPacket> callback)
        {
            if (!_eventDir.ContainsKey(msg))
            {
                _eventDir.Add(msg, new List<Action<AuraVSPacket>>());
            }

            _eventDir[msg].Add(callback);
        }

        /// <summary>
        /// List.Remove takes out only the first matching registration; messages that were never
        /// registered are ignored.
        /// </summary>
        public void UnregisterCallbackForMessage(AuraVSMessages msg, Action<AuraVSPacket> callback)
        {
            if (!_eventDir.ContainsKey(msg))
            {
                return;
            }

            _eventDir[msg].Remove(callback);
        }

        /// <summary>
        /// Get the last message that was received on the channel.  This can be the empty string message if no commands have been received.
        /// </summary>
        /// <returns>Returns the last message that was received by the communications channel.</returns>
        public string GetLastMessage()
        {
            return _lastMessage;
        }

        /// <summary>
        /// Inject a message into the communicaitons channel.  This can be useful for unit testing purposes.
        /// </summary>
        /// <param name="message">Message to be injected into the communications channel.</param>
        public void InjectMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            HandleMessage(message);
        }

        public void InjectMessage(AuraVSMessages message)
        {
            // Converts the value to its name and parses that name back. For example, Gen becomes
            // "GEN", because "CR" appears later in the table and is skipped, and "GEN" returns as
            // a Gen packet with empty data. Values that have no name, such as SwitchToHighGFX,
            // give null, which the string overload ignores.
            InjectMessage(MessageHelpers.ConvertAuraMessageToString(message));
        }

        public void InjectMessage(AuraVSPacket packet)
        {
            HandleMessage(packet);
        }

        /// <summary>
        /// Connect the communications channel to the software engineering communications channel.   This is platform specific
        /// and will require other platforms to build against this code.
        /// </summary>
        public void ConnectToConsole()
        {
            // Only NullReferenceException is caught, which covers a missing event or member that
            // reflection returns as null; a missing DLL or a failed constructor still throws to
            // the caller.
            try
            {
                // iterate over the arguments, looking for one that starts with "/p:"
                // this will identify the user account for which to establish the 
                // communications connection

                string userAccountArg = null;

                // The whole argument, including its "/p:" prefix, is later passed to the
                // component.
                foreach (var arg in _args)
                {
                    if (arg.StartsWith("/p:"))
                    {
                        userAccountArg = arg;
                        break;
                    }
                }

                // Without a "/p:" argument nothing is loaded, and all send delegates stay null.
                if (userAccountArg == null)
                {
                    return;
                }

                // Reads the environment variable first and falls back to the special-folder lookup
                // when it is not set.
                string programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                string commDllPath = System.IO.Path.Combine(programFilesX86, "Torranor Energy Suite", "Communications.dll");
                var commAssembly = Assembly.LoadFile(commDllPath);
                // The major version decides how the component is created and which data handler is
                // attached. Version 1 uses the three-argument constructor and OnDataReceivedV1.
                // Later versions use the parameterless constructor, OnDataReceivedV2 and an
                // explicit initialize call.
                var versionNumber = commAssembly.GetName().Version.Major;
                object comm = null;
                if (versionNumber == 1)
                {
                    // The type name is matched ignoring case, and the constructor receives the
                    // service name, the application name and the "/p:" argument.
                    comm = commAssembly.CreateInstance("Communications.clsCommunications", true, BindingFlags.Default, null, new object[] { "IESAuraCloud", _applicationName, userAccountArg }, null, null);
                }
                else
                {
                    comm = commAssembly.CreateInstance("Communications.clsCommunications");
                }
                

                // CreateInstance returns null when the type is not found, and the channel then
                // stays unconnected.
                if (comm != null)
                {
                    var type = comm.GetType();
                    var commOnError = type.GetEvent("communication_OnError");
                    var commOnErrorAddMethod = commOnError.GetAddMethod();
                    // The private handlers are found by name, so renaming OnError, OnCloseApp,
                    // OnCreateReport, OnGraphicsQualityChanged or the OnDataReceived methods
                    // breaks this hookup. Each handler's parameters must also match the
                    // component's event handler type, or CreateDelegate throws.
                    var errorMethod = this.GetType().GetMethod("OnError", BindingFlags.Instance | BindingFlags.NonPublic);
                    var commOnErrorDelegate = Delegate.CreateDelegate(commOnError.EventHandlerType, this, errorMethod);
                    commOnErrorAddMethod.Invoke(comm, new object[] { commOnErrorDelegate });

                    // pull out some other events we use
                    var appClosed = type.GetMethod("appClosed", BindingFlags.Instance | BindingFlags.Public);
                    // The reflected methods are called each time SendMessage runs, not at hookup
                    // time.
                    Communications_AppClosed = () => appClosed.Invoke(comm, null);
                    var reportGenerated = type.GetMethod("reportGenerated", BindingFlags.Instance | BindingFlags.Public);
                    Communications_ReportGenerated = () => reportGenerated.Invoke(comm, null);

                    var commOnCloseApp = type.GetEvent("communication_CloseApp");
                    var addCloseAppMethod = commOnCloseApp.GetAddMethod();
                    var closeMethod = this.GetType().GetMethod("OnCloseApp", BindingFlags.Instance | BindingFlags.NonPublic);
                    var commOnCloseAppDelegate = Delegate.CreateDelegate(commOnCloseApp.EventHandlerType, this, closeMethod);
                    addCloseAppMethod.Invoke(comm, new object[] {commOnCloseAppDelegate });

                    var commOnCreateReport = type.GetEvent("communication_CreateReport");
                    var addCreateReportMethod = commOnCreateReport.GetAddMethod();
                    var createReportMethod = this.GetType().GetMethod("OnCreateReport", BindingFlags.Instance | BindingFlags.NonPublic);
                    var commOnCreateReportDelegate = Delegate.CreateDelegate(commOnCreateReport.EventHandlerType, this, createReportMethod);
                    addCreateReportMethod.Invoke(comm, new object[] { commOnCreateReportDelegate });

                    // A component lacking the graphics method leaves
                    // Communications_ChangeGraphicsQuality null, and SendMessage then skips the
                    // switch requests.
                    try
                    {
                        // attempt to hook up the graphics quality events

                        var changeGraphicsQuality = type.GetMethod("changeGraphicsQuality", BindingFlags.Instance | BindingFlags.Public);
                        // When the method is missing, the delegate stays null and graphics switch
                        // requests are skipped.
                        if (changeGraphicsQuality != null)
                        {
                            Communications_ChangeGraphicsQuality = (int quality) => changeGraphicsQuality.Invoke(comm, new object[] { quality } );
                        }

                        // When the event is missing, the null result throws inside this try and is
                        // swallowed; a delegate already set above remains in place.
                        var commOnGraphicsQualityChanged = type.GetEvent("communication_GraphicsQualityChanged");
                        var addGraphicsQualityChangedMethod = commOnGraphicsQualityChanged.GetAddMethod();
                        var graphicsQualityChangedMethod = this.GetType().GetMethod("OnGraphicsQualityChanged", BindingFlags.Instance | BindingFlags.NonPublic);

                        var commOnGraphicsQualityChangedDelegate = Delegate.CreateDelegate(commOnGraphicsQualityChanged.EventHandlerType, this, graphicsQualityChangedMethod);
                        addGraphicsQualityChangedMethod.Invoke(comm, new object[] { commOnGraphicsQualityChangedDelegate });

                    }
                    catch(Exception)
                    {
                        // graphics quality events are optional, so errors hooking them up are suppressed
                    }

                    if (versionNumber == 1)
                    {
                        var commOnDataReceived = type.GetEvent("communication_DataReceived");
                        var addDataReceivedMethod = commOnDataReceived.GetAddMethod();
                        var dataReceivedMethod = this.GetType().GetMethod("OnDataReceivedV1", BindingFlags.Instance | BindingFlags.NonPublic);
                        var commOnDataReceivedDelegate = Delegate.CreateDelegate(commOnDataReceived.EventHandlerType, this, dataReceivedMethod);
                        addDataReceivedMethod.Invoke(comm, new object[] { commOnDataReceivedDelegate });
                    }

                    if (versionNumber > 1)
                    {
                        var commOnDataReceived = type.GetEvent("communication_DataReceived");
                        var addDataReceivedMethod = commOnDataReceived.GetAddMethod();
                        var dataReceivedMethod = this.GetType().GetMethod("OnDataReceivedV2", BindingFlags.Instance | BindingFlags.NonPublic);
                        var commOnDataReceivedDelegate = Delegate.CreateDelegate(commOnDataReceived.EventHandlerType, this, dataReceivedMethod);
                        addDataReceivedMethod.Invoke(comm, new object[] { commOnDataReceivedDelegate });

                        // Initialize
                        var initialize = type.GetMethod("initialize", BindingFlags.Instance | BindingFlags.Public);
                        // initialize runs only after every handler above has been attached.
                        initialize.Invoke(comm, new object[] { "IESAuraCloud", _applicationName, userAccountArg, false });

                    }
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Attached to the component's error event; errors are discarded.
        /// </summary>
        private void OnError(string error)
        {

        }

        private void OnUserListReceived(string[] users)
        {

        }

        /// <summary>
        /// Maps the integer quality to a letter and dispatches a Custom packet. For example, High
        /// gives "GFX_QUALITY:H", and any value other than Low, Medium or High gives
        /// "GFX_QUALITY:?".
        /// </summary>
        private void OnGraphicsQualityChanged(int grQuality)
        {
            var packet = new AuraVSPacket();
            string gqCharRepresentation = "?";
            var graphicsQuality = (GraphicsQuality)grQuality;
            switch (graphicsQuality)
            {
                case GraphicsQuality.Low:
                    gqCharRepresentation = "L";
                    break;
                case GraphicsQuality.Medium:
                    gqCharRepresentation = "M";
                    break;
                case GraphicsQuality.High:
                    gqCharRepresentation = "H";
                    break;
            }
            packet.Message = AuraVSMessages.Custom;
            packet.Data = "GFX_QUALITY:" + gqCharRepresentation;
            HandleMessage(packet);
        }

        private void OnCreateReport()
        {
            // "GEN" parses to a Gen packet with empty data.
            HandleMessage("GEN");
        }

        private void OnCloseApp()
        {
            // "APP-END" parses to an AppEnd packet with empty data.
            HandleMessage("APP-END");
        }

        /// <summary>
        /// The RequestID of version 1 data packets stays at its default value.
        /// </summary>
        private void OnDataReceivedV1(string data)
        {
            var dataPacket = new AuraVSPacket();
            dataPacket.Message = AuraVSMessages.Data;
            dataPacket.Data = data;

            HandleMessage(dataPacket);
        }

        /// <summary>
        /// The raw callback is called twice: first with the data itself, then by HandleMessage with
        /// the name "DATA".
        /// </summary>
        private void OnDataReceivedV2(string data, int userIndex)
        {
            if (_rawDataReceived != null)
            {
                _rawDataReceived(data);
            }

            var dataPacket = new AuraVSPacket();
            dataPacket.Message = AuraVSMessages.Data;
            dataPacket.Data = data;
            // RequestID is reused to carry the component's user index.
            dataPacket.RequestID = userIndex;

            HandleMessage(dataPacket);
        }

        private void HandleMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            AuraVSPacket packet;
            // Unknown names still convert and dispatch as None packets. For example, "FOO:1" gives
            // message None with data "1".
            if (MessageHelpers.ConvertMessageToPacket(msg, out packet))
            {
                HandleMessage(packet);
            }
        }

        private void HandleMessage(AuraVSPacket packet)
        {
            // Text is "NAME:data"; a message with no name, such as None, formats as ":data"
            // because a null name prints as empty.
            MessageHelpers.ConvertPacketToMessage(packet, out _lastMessage);
            if (_rawDataReceived != null)
            {
                // Passes only the message name, which is null for messages that have no name.
                _rawDataReceived(MessageHelpers.ConvertAuraMessageToString(packet.Message));
            }

            List<Action<AuraVSPacket>> dir;
            if (_eventDir.TryGetValue(packet.Message, out dir))
            {
                // The live list is enumerated, so a callback must not register or unregister for
                // the same message while it runs, or List enumeration throws.
                foreach (var callback in dir)
                {
                    callback(packet);
                }
            }
        }

        /// <summary>
        /// Only these six messages do anything; RCU reports the generated report and then closes
        /// the application, in that order.
        /// </summary>
        public void SendMessage(AuraVSMessages message)
        {
            switch (message)
            {
                case AuraVSMessages.Unload:
                    if (Communications_AppClosed != null)
                    {
                        Communications_AppClosed();
                    }
                    break;
                case AuraVSMessages.RC:
                    if (Communications_ReportGenerated != null)
                    {
                        Communications_ReportGenerated();
                    }
                    break;
                case AuraVSMessages.RCU:
                    if (Communications_ReportGenerated != null)
                    {
                        Communications_ReportGenerated();
                    }
                    if (Communications_AppClosed != null)
                    {
                        Communications_AppClosed();
                    }
                    break;
                case AuraVSMessages.SwitchToHighGFX:
                    if (Communications_ChangeGraphicsQuality != null)
                    {
                        Communications_ChangeGraphicsQuality((int)GraphicsQuality.High);
                    }
                    break;
                case AuraVSMessages.SwitchToMedGFX:
                    if (Communications_ChangeGraphicsQuality != null)
                    {
                        Communications_ChangeGraphicsQuality((int)GraphicsQuality.Medium);
                    }
                    break;
                case AuraVSMessages.SwitchToLowGFX:
                    if (Communications_ChangeGraphicsQuality != null)
                    {
                        Communications_ChangeGraphicsQuality((int)GraphicsQuality.Low);
                    }
                    break;
            }
        }
    }
}
