/*
 * Starts and controls a separate server process and connects this client to it for callbacks.
 * Commands such as open, close, stop and detect are sent as single text messages over the local
 * named pipe "TTKServerPipe". If no process with the server's name is running, the server
 * executable is launched first. RegisterDevice sets up a TCP remoting channel and subscribes an
 * EventProxy to the remote object's MessageArrived event. Those callbacks reach
 * eventProxy_MessageArrived, which raises the up/down events or releases the wait that follows an
 * open command. UnregisterDevice, which the finalizer also calls, removes the channel and both
 * subscriptions.
 */
using Intel.GALDETRO.Common.Paths;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Runtime.Serialization.Formatters;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// Each instance keeps its own channel, proxy and registration flag, but the fields behind
    /// McuDirectCnt and ThumbkingDirectCounters are static, so every instance shares them.
    /// </summary>
    public class BaseServer
    {
        #region PInvoke members and structs
        
        /// <summary>
        /// Used by StartServer(); its return value is not read, so success is judged afterwards by
        /// looking for the process by name.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CreateProcess(string lpApplicationName,
string lpCommandLine, IntPtr lpProcessAttributes,
IntPtr lpThreadAttributes, bool bInheritHandles,
uint dwCreationFlags, IntPtr lpEnvironment,
string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order so they marshal into the native
        /// structure's layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public int dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }
#endregion

        #region Events and Public members accessors

        public event ServerUpDownDeviceId ServerDownEvent;

        public event ServerUpDownDeviceId ServerUpEvent;

        public int PortNum { get { return portNum; } set { portNum = value; serverURI = "tcp://localhost:" + portNum + "/TTK2_server"; } }
        public int ClientsCounter { get { return clientsCounter; } set { clientsCounter = value; } }

        public Dictionary<string, int> ClientsCounters { get { return clientsCounters; } set { clientsCounters = value; } }

        public int McuDirectCnt { get { return mcuDirectCnt; } set { mcuDirectCnt = value; } }
        public Dictionary<string, int> ThumbkingDirectCounters { get { return thumbkingDirectCounters; } set { thumbkingDirectCounters = value; } }

        #endregion

        #region members and constructors
        static string serverProcessName = @"TTK2_Server";

        int clientsCounter;
        /// <summary>
        /// The constructors shown here do not create this dictionary, so CloseInterface checks it
        /// for null before use.
        /// </summary>
        Dictionary<string, int> clientsCounters;
        static int mcuDirectCnt = 0;
        Process serverProcess;
        int connCounter;
        //*****************************************************************//
        // these are the next members that were added to enable transfer of remote objects
        private static Dictionary<string, int> thumbkingDirectCounters;
        private int portNum = 9797;
        private IServerObject remoteServer;
        private EventProxy eventProxy;
        private TcpChannel tcpChan;
        private BinaryClientFormatterSinkProvider clientProv;
        private BinaryServerFormatterSinkProvider serverProv;
        private string serverURI;
        /// <summary>
        /// Reset before each open command and set when the server replies "ObjectCreated";
        /// StartServer(DeviceType, string) waits on it for up to 5 seconds.
        /// </summary>
        private AutoResetEvent operationCompletedEvent = new AutoResetEvent(false);
        private string deviceId;
        /// <summary>
        /// Makes RegisterDevice act once per instance; a second device id is ignored until
        /// UnregisterDevice clears this flag.
        /// </summary>
        private bool deviceRegistered = false;
        //*****************************************************************//

        public BaseServer()
        {
            serverURI = "tcp://localhost:" + portNum + "/TTK2_server";
        }
        public BaseServer(int portNum)
            : this()
        {
            // Goes through the setter so the URI that this() built with the default port is
            // rebuilt with the given one.
            PortNum = portNum;
        }

        #endregion

        #region Private methods
        //*****************************************************************//
        // the methods to launch Server and to connect client to Server
        public void RegisterDevice(string deviceId)
        {
            try
            {
                if (!deviceRegistered)
                {
                    this.deviceId = deviceId;
                    // Ensures a server process exists before the proxy to the remote object at
                    // serverURI is created and subscribed to.
                    if (!IsServerRunning()) StartServer();
                    clientProv = new BinaryClientFormatterSinkProvider();

                    serverProv = new BinaryServerFormatterSinkProvider();
                    // Full filter level lets incoming remoting messages carry object references
                    // and delegates, which the event subscription on the remote object below
                    // depends on.
                    serverProv.TypeFilterLevel = TypeFilterLevel.Full;

                    eventProxy = new EventProxy();
                    // Callbacks flow from the remote server to
                    // eventProxy.LocallyHandleMessageArrived, then through this handler into
                    // eventProxy_MessageArrived.
                    eventProxy.MessageArrived += eventProxy_MessageArrived;

                    // Create the channel.
                    Hashtable channelProperties = new Hashtable();
                    // The name includes the device id so IsChannelRegistered and UnregisterDevice
                    // can find this channel again. Port 0 lets the system pick a free port for
                    // callbacks, and rejectRemoteRequests limits connections to the local machine.
                    channelProperties["name"] = "remotingClient_Thumbking_" + deviceId;
                    channelProperties["port"] = 0;
                    channelProperties["rejectRemoteRequests"] = true;
                    tcpChan = new TcpChannel(channelProperties, clientProv, serverProv);
                    // The check matches by name only, so a channel already registered for this
                    // device id is reused and the new one is not registered.
                    if (!IsChannelRegistered(tcpChan))
                    {
                        ChannelServices.RegisterChannel(tcpChan, false);
                        // Register as client for remote object.
                        if (RemotingConfiguration.IsWellKnownClientType(typeof(IServerObject)) == null)
                        {
                            // Remoting rejects registering the same well-known client type twice,
                            // so registration happens only when no entry exists yet.
                            RemotingConfiguration.RegisterWellKnownClientType(new WellKnownClientTypeEntry(typeof(IServerObject), serverURI));
                        }
                    }
                    else
                    {
                        // The new channel began listening when it was constructed; it is unused in
                        // this branch, so it stops listening.
                        tcpChan.StopListening(null);
                    }
                    // Create an instance of the remote object.
                    remoteServer = (IServerObject)Activator.GetObject(typeof(IServerObject), serverURI);
                    // The remote event holds a reference to the proxy, which is why EventProxy
                    // gives itself an unlimited lease.
                    remoteServer.MessageArrived += eventProxy.LocallyHandleMessageArrived;
                    deviceRegistered = true;
                }
            }
            catch (Exception e)
            {
                // Every failure is rethrown as a plain Exception that embeds the inner exception
                // text and the current clientsCounter.
                throw new Exception("RegisterDevice : Failed to detect ThumbKing device.\n " + e + "\n clientscounter " + clientsCounter);
            }
        }

        public void UnregisterDevice(string deviceId)
        {
            try
            {
                if (deviceId != null)
                {
                    // Only the channel named for this device id is unregistered; channels for
                    // other ids stay in place.
                    foreach (IChannel regChan in ChannelServices.RegisteredChannels)
                    {
                        if (regChan.ChannelName == "remotingClient_Thumbking_" + deviceId)
                        {
                            ChannelServices.UnregisterChannel(regChan);
                        }
                    }
                }
                // Any exception is swallowed by the empty catch, including the case where
                // RegisterDevice never ran and the proxy fields are null.
                deviceRegistered = false;
                //unregister remote objects
                eventProxy.MessageArrived -= eventProxy_MessageArrived;
                remoteServer.MessageArrived -= eventProxy.LocallyHandleMessageArrived;

            }
            catch
            { }
        }

        private void eventProxy_MessageArrived(string message, string deviceId)
        {
            if (!string.IsNullOrEmpty(message))
            {
                // Only exact message strings are recognised; any other non-empty message is
                // ignored.
                switch (message)
                {
                    case "Server_Up":
                        if (ServerUpEvent != null)
                            ServerUpEvent(deviceId);
                        break;
                    case "Server_Down":
                        if (ServerDownEvent != null)
                            ServerDownEvent(deviceId);
                        break;
                    case "ObjectCreated":
                        // Releases the wait in StartServer(DeviceType, string) that follows an
                        // "Open_" command.
                        operationCompletedEvent.Set();
                        break;
                    default:
                        break;
                }
            }

        }

        private bool IsChannelRegistered(TcpChannel tcpChan)
        {
            // Returns false when either the channel or deviceId is null; otherwise the given
            // channel is used only for that null check, and the match is made on the channel name.
            if (tcpChan != null && deviceId != null)
                foreach (IChannel regChan in ChannelServices.RegisteredChannels)
                {
                    if (regChan.ChannelName == "remotingClient_Thumbking_" + deviceId)
                    {
                        return true;
                    }
                }
            return false;
        }
        //*****************************************************************//

        public static bool IsServerRunning()
        {
            bool isRunning = false;
            // Any process with this name counts, including one started by another client or
            // instance.
            Process[] processes = Process.GetProcessesByName(serverProcessName);

            if (processes != null && processes.Length > 0)
                isRunning = true;

            return isRunning;
        }

        public void StartServer()
        {
            if (IsServerRunning() == false)
            {

                string procName = serverProcessName + ".exe";
                STARTUPINFO startupInfo = new STARTUPINFO();
                PROCESS_INFORMATION processInfo = new PROCESS_INFORMATION();

                // The executable is looked for first in the current directory and then in the
                // assembly's directory; if neither has it, the method throws.
                if (File.Exists(procName) == false)
                {
                    procName = Path.Combine(Paths.AssemblyDirectory, procName);
                    if (File.Exists(procName) == false)
                        throw new Exception("Failed to start TTK2_Server, the file was not found. ");
                }


                CreateProcess(procName, null, IntPtr.Zero, IntPtr.Zero,
                                        false, 0x08000000, IntPtr.Zero, null,
                                        ref startupInfo, out processInfo);
                // Waits a fixed 2 seconds before checking that the process exists; the server's
                // readiness to accept pipe or remoting traffic is not checked.
                Thread.Sleep(2000);

                if (IsServerRunning() == false)
                    throw new Exception("Failed to start TTK2_Server");
            }

        }

        public void StartServer(DeviceType deviceType, string deviceId)
        {
            // connCounter limits retries. The first call raises it to 1; on a pipe failure the
            // method calls itself, raising it to 2. A second failure then resets it to 0 and
            // throws.
            connCounter++;
            if (IsServerRunning())
            {
                using (NamedPipeClientStream pipeServer =
                  new NamedPipeClientStream(".", "TTKServerPipe",
                      PipeDirection.Out, PipeOptions.Asynchronous))
                {
                    try
                    {
                        // Cleared before sending so that a signal left over from an earlier
                        // operation cannot satisfy the wait below.
                        operationCompletedEvent.Reset();
                        pipeServer.Connect(2000);
                        using (StreamWriter sw = new StreamWriter(pipeServer))
                        {
                            // For example, a Thumbking device with id "A1" sends
                            // "Open_Thumbking~A1". The writer's disposal flushes the text and
                            // closes the pipe.
                            sw.Write(string.Format("Open_{0}~{1}", deviceType, deviceId));
                        }
                    }
                    catch (Exception)
                    {
                        if (connCounter < 2)
                            StartServer(deviceType, deviceId);
                        else
                        {
                            connCounter = 0;
                            throw new Exception("Failed to connect to the server.");
                        }
                    }
                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                // The wait's result is not checked, so the method returns after 5 seconds even if
                // "ObjectCreated" never arrives.
                operationCompletedEvent.WaitOne(5000);
                connCounter = 0;
                return;
            }
            //---------------------------------------------
            string procName = serverProcessName + ".exe";
            if (File.Exists(procName) == false)
            {

                procName = Paths.AssemblyDirectory + procName;
                if (File.Exists(procName) == false)
                    throw new Exception("Failed to start TTK2_Server, the file was not found. ");
            }
            //----------------------------------------------
            ProcessStartInfo processInfo = new ProcessStartInfo(procName);
            // When the server is not running, no open command is sent; the device type is passed
            // as the process argument instead.
            processInfo.Arguments = deviceType.ToString();
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;

            serverProcess = Process.Start(processInfo);
            Thread.Sleep(2000);
            connCounter = 0;
            if (IsServerRunning() == false)
                throw new Exception("Failed to start TTK2_Server");

        }

        public void CloseInterface(DeviceType deviceType, string deviceId)
        {
            if (deviceId != null)
            {
                // Because && binds tighter than ||, a Thumbking id is decremented only if it is
                // already in ClientsCounters. McuCard uses the single shared ClientsCounter for
                // all ids. Other device types never send a message. The close is sent only when
                // the count reaches zero; for example, a count of 2 needs two calls.
                if (deviceType == DeviceType.Thumbking && ClientsCounters != null && ClientsCounters.ContainsKey(deviceId) && --ClientsCounters[deviceId] == 0
                    || deviceType == DeviceType.McuCard && --ClientsCounter == 0)
                {
                    //send to server close message so he  can dispose 
                    using (NamedPipeClientStream pipeServer =
                        new NamedPipeClientStream(".", "TTKServerPipe",
                            PipeDirection.Out, PipeOptions.Asynchronous))
                    {
                        try
                        {
                            pipeServer.Connect(2000);
                            using (StreamWriter sw = new StreamWriter(pipeServer))
                            {
                                // For example, "Close_McuCard~A1". The 1-second pause runs before
                                // the writer is disposed, which is when the buffered text is
                                // flushed to the pipe.
                                sw.Write(string.Format("Close_{0}~{1}", deviceType, deviceId));
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        pipeServer.Close();
                        pipeServer.Dispose();
                    }
                }
            }
        }

        public void StopServer()
        {
            try
            {
                if (IsServerRunning())
                {
                    using (NamedPipeClientStream pipeServer = new NamedPipeClientStream(".", "TTKServerPipe", PipeDirection.Out, PipeOptions.Asynchronous))
                    {
                        try
                        {
                            pipeServer.Connect(2000);
                            using (StreamWriter sw = new StreamWriter(pipeServer))
                            {
                                // If the pipe connection fails, the error is swallowed and the
                                // method still returns normally.
                                sw.Write("Stop_Server");
                            }
                        }
                        catch (Exception)
                        {
                        }
                        pipeServer.Close();
                        pipeServer.Dispose();
                        // Gives the server a second to act on the stop message before the caller
                        // continues.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void KillServer()
        {
            if (IsServerRunning())
            {
                // Kills every process with the server's name, not only one started by this
                // instance.
                Process[] processes = Process.GetProcessesByName(serverProcessName);
                foreach (Process process in processes)
                    process.Kill();

                // Polls every 10 ms with no upper bound until no such process remains.
                while (IsServerRunning())
                    Thread.Sleep(10);
            }
        }
        public void EnableDisableServer(bool enable, string deviceId)
        {
            try
            {
                if (IsServerRunning() && deviceId != null)
                {
                    using (NamedPipeClientStream pipeServer = new NamedPipeClientStream(".", "TTKServerPipe", PipeDirection.Out, PipeOptions.Asynchronous))
                    {
                        try
                        {
                            pipeServer.Connect(2000);
                            using (StreamWriter sw = new StreamWriter(pipeServer))
                            {
                                // The enable flag selects which message is sent; for example,
                                // enabling id "A1" sends "RenewRemotingConnections~A1".
                                if (enable)
                                    sw.Write("RenewRemotingConnections~" + deviceId);
                                else
                                    sw.Write("CloseRemotingConnections~" + deviceId);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        pipeServer.Close();
                        pipeServer.Dispose();
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void DetectDevices()
        {
            try
            {
                if (IsServerRunning())
                {
                    using (NamedPipeClientStream pipeServer = new NamedPipeClientStream(".", "TTKServerPipe", PipeDirection.Out, PipeOptions.Asynchronous))
                    {
                        try
                        {
                            pipeServer.Connect(2000);
                            using (StreamWriter sw = new StreamWriter(pipeServer))
                            {
                                sw.Write("DetectDevices");
                            }
                        }
                        catch (Exception e)
                        {
                            // A connection failure is only printed to the console; the caller gets
                            // no exception.
                            Console.WriteLine(e.Message);
                        }
                        pipeServer.Close();
                        pipeServer.Dispose();
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Destructor
        ~BaseServer()
        {
            // Runs on the finalizer thread with the id stored by RegisterDevice; if none was
            // stored, only the flag and subscription cleanup is attempted.
            UnregisterDevice(deviceId);
        }
        #endregion
    }


}
