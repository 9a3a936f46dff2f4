/*
 * Hands out and releases the shared MCU card and Thumbking interfaces. Each can be in direct mode,
 * where this process opens the hardware, or in remoting mode, where access goes through the
 * server. All state is static: one cached MCU interface, a Thumbking map keyed by adapter id, and
 * usage counts kept on the BaseServer object for the id. GetDevice raises a count when an
 * interface already exists; otherwise it creates one, switching the server off first for direct
 * access. CloseDeviceIntrerface lowers the count and, at the last direct user, closes the device
 * and switches the server back on. Missing Thumbking ids come from a detection request that the
 * server answers with an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.GALDETRO.Common.Paths;
using Intel.GALDETRO.Wrappers.FtdiWrapper;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using System.Collections;
using System.Threading;


namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    public class HardwareDeviceManagerInterfaceControl
    {
        #region private members

        /// <summary>
        /// Cached MCU interface; its concrete type decides which counter GetDevice and
        /// CloseDeviceIntrerface use.
        /// </summary>
        private static IHardwareDeviceManager mcuInterface = null;
        private static Dictionary<string, IHardwareDeviceManager> thumbkingInterfaces = null;
        /// <summary>
        /// Written by eventProxy_ConnectedDevices and cleared before each detection, so a timeout
        /// returns null rather than an older list.
        /// </summary>
        private static List<string> devicesList = null;
        /// <summary>
        /// Set by eventProxy_ConnectedDevices; as an AutoResetEvent it closes again after releasing
        /// one wait.
        /// </summary>
        private static AutoResetEvent operationCompletedEvent = new AutoResetEvent(false);
        private static int numOfRetry = 1;

        #endregion


        #region public functions

        public static IHardwareDeviceManager GetDevice(DeviceType devType, string deviceId)
        {
            return GetDevice(devType,AccessType.Remoting, deviceId);
        }

        /// <summary>
        /// The id comes from GetFirstThumbkingDevice, which runs a full detection even when devType
        /// is McuCard.
        /// </summary>
        public static IHardwareDeviceManager GetDevice(DeviceType devType, AccessType accessType)
        {
            return GetDevice(devType,accessType,GetFirstThumbkingDevice());
        }

        public static IHardwareDeviceManager GetDevice(DeviceType devType)
        {
            return GetDevice(devType,AccessType.Remoting,GetFirstThumbkingDevice()); 
        }

        public static IHardwareDeviceManager GetDevice(DeviceType devType, AccessType accessType,string deviceId)
        {

            // The 'TTkServer' service is stopped on every request, before any interface is handed
            // out.
            StopTTK1Service();

            BaseServer baseServer = BaseServerControl.GetBaseServerObject(deviceId);
            #region MCU

            switch (devType)
            {
                case DeviceType.McuCard:
                    // An existing direct MCU interface is shared with any caller, including
                    // Remoting requests, and only McuDirectCnt rises.
                    if ((mcuInterface != null) && (mcuInterface is HardwareDeviceMcuCardDirect))
                    {
                        baseServer.McuDirectCnt++;
                    }
                    else if ((accessType == AccessType.Remoting) && (mcuInterface != null) && (mcuInterface is HardwareDeviceMcuCardRemoting))
                    {
                        baseServer.ClientsCounter++;
                    }
                    else if (accessType == AccessType.Direct)
                    {
                        // Direct access switches the server off for the MCU and pauses one second
                        // before the card is opened; an existing remoting interface is replaced
                        // here and ClientsCounter is left as it was.
                        baseServer.EnableDisableServer(false, "McuCard");
                        Thread.Sleep(1000);
                        mcuInterface = new HardwareDeviceMcuCardDirect();
                        baseServer.McuDirectCnt = 1;
                    }
                    else
                    {
                        mcuInterface = new HardwareDeviceMcuCardRemoting();
                        baseServer.ClientsCounter = 1;
                    }

                    return mcuInterface;

                    #endregion

                case DeviceType.Thumbking:
                    FTDI2XX ft = new FTDI2XX();
                   
                    // The interface map and the server's two per-id counter maps are created on
                    // first use, so the code below can index them.
                    if (thumbkingInterfaces == null)
                    {
                        thumbkingInterfaces = new Dictionary<string, IHardwareDeviceManager>();
                    }
                    if (baseServer.ThumbkingDirectCounters == null)
                    {
                        baseServer.ThumbkingDirectCounters = new Dictionary<string, int>();
                    }
                    if (baseServer.ClientsCounters == null)
                    {
                        baseServer.ClientsCounters = new Dictionary<string, int>();
                    }
                    if (string.IsNullOrEmpty(deviceId))
                    {
                        deviceId = GetFirstThumbkingDevice();

                        if (deviceId == null)
                        {
                            throw new Exception("HardwareDevicemanagerInterfaceControl.GetDevice Failed to detect ThumbKing device.");
                        }
                    }

                    // As for the MCU, a direct interface for this id is shared with any caller;
                    // the counter is indexed rather than added, so it must already hold this id.
                    if (thumbkingInterfaces.ContainsKey(deviceId) && thumbkingInterfaces[deviceId] is HardwareDeviceThumbkingDirect) // direct mode
                    {
                        baseServer.ThumbkingDirectCounters[deviceId]++;
                    }

                    else if (thumbkingInterfaces.ContainsKey(deviceId) && accessType == AccessType.Remoting && thumbkingInterfaces[deviceId] is HardwareDeviceThumbkingRemoting)// remoting mode
                    {
                        baseServer.ClientsCounters[deviceId]++;
                    }
                    else if (accessType == AccessType.Direct)
                    {
                        // The server is switched off only for this adapter id; an existing entry
                        // for the id is overwritten and its direct count set to 1.
                        baseServer.EnableDisableServer(false, deviceId);
                        Thread.Sleep(1000);
                        if (thumbkingInterfaces.ContainsKey(deviceId))
                        {
                            thumbkingInterfaces[deviceId] = new HardwareDeviceThumbkingDirect(deviceId);
                            baseServer.ThumbkingDirectCounters[deviceId] = 1;
                        }
                        else
                        {
                            thumbkingInterfaces.Add(deviceId, new HardwareDeviceThumbkingDirect(deviceId));
                            baseServer.ThumbkingDirectCounters.Add(deviceId, 1);

                        }

                    }
                    else
                    {
                        // Add is used here, so the id must not yet be in either map.
                        thumbkingInterfaces.Add(deviceId, new HardwareDeviceThumbkingRemoting(deviceId));
                        baseServer.ClientsCounters.Add(deviceId, 1);
                    }
                    return thumbkingInterfaces[deviceId];
                default:
                    throw new Exception("Invalid device type.");
            }
        }


        /// <summary>
        /// Releases one use of an interface obtained from GetDevice; a null device does nothing.
        /// The server object is looked up with deviceId as passed, before a null id is replaced by
        /// the first detected adapter further down.
        /// </summary>
        public static void CloseDeviceIntrerface(IHardwareDeviceManager device, string deviceId = null)
        {
            BaseServer baseServer = BaseServerControl.GetBaseServerObject(deviceId);

            if (device != null)
            {
                if (device is HardwareDeviceMcuCardCommon)
                {
                    if (device is HardwareDeviceMcuCardDirect)
                    {

                        // Only the last direct user closes the card, clears the cache and, after a
                        // one-second pause, switches the server back on. With a count of 3, for
                        // example, two closes lower it to 1 and the third one closes the card. A
                        // count of 0 stays 0 and nothing is closed.
                        if (baseServer.McuDirectCnt == 1)
                        {
                            device.Close();
                            mcuInterface = null;
                            Thread.Sleep(1000);
                            baseServer.EnableDisableServer(true, "McuCard"); // turn back the server to remoting
                        }
                        else
                        {
                            baseServer.McuDirectCnt = baseServer.McuDirectCnt > 0 ? baseServer.McuDirectCnt - 1 : 0;
                        }
                    }
                    else
                    {
                        // The count is read again after Close, so whatever Close changes in it
                        // decides whether the cached interface is dropped.
                        if (baseServer.ClientsCounter >= 0)
                        {
                            device.Close();

                            if (baseServer.ClientsCounter == 0)
                            {
                                mcuInterface = null;
                            }
                        }
                    }
                }

                if (device is HardwareDeviceThumbkingCommon)
                {
                    if (deviceId == null)
                    {
                        deviceId = GetFirstThumbkingDevice();
                    }

                    if (deviceId != null)
                    {
                        // A direct device with no counter entry for the id falls through to the
                        // remoting path below.
                        if (device is HardwareDeviceThumbkingDirect && (baseServer.ThumbkingDirectCounters != null && baseServer.ThumbkingDirectCounters.ContainsKey(deviceId)))
                        {
                            // For the last direct user, the channels are closed, both entries are
                            // removed and the server is switched back on for this adapter;
                            // otherwise the count drops, never below 0.
                            if (baseServer.ThumbkingDirectCounters[deviceId] == 1)
                            {
                                device.Close();
                                thumbkingInterfaces.Remove(deviceId);
                                baseServer.ThumbkingDirectCounters.Remove(deviceId);
                                baseServer.EnableDisableServer(true, deviceId); // back to remoting              
                            }
                            else
                            {
                                baseServer.ThumbkingDirectCounters[deviceId] = baseServer.ThumbkingDirectCounters[deviceId] > 0 ? baseServer.ThumbkingDirectCounters[deviceId] - 1 : 0;
                            }
                        }
                        else
                        {
                            // After Close and a one-second pause, the entries are removed only if
                            // the count is 0, and the map entry only if it is still a remoting
                            // object.
                            if ((baseServer.ClientsCounters != null && baseServer.ClientsCounters.ContainsKey(deviceId) && baseServer.ClientsCounters[deviceId] >= 0))
                            {
                                device.Close();
                                Thread.Sleep(1000);
                                if (baseServer.ClientsCounters.ContainsKey(deviceId) && baseServer.ClientsCounters[deviceId] == 0)
                                {
                                    if (thumbkingInterfaces.ContainsKey(deviceId) && thumbkingInterfaces[deviceId] is HardwareDeviceThumbkingRemoting)
                                    {
                                        thumbkingInterfaces.Remove(deviceId);
                                    }

                                    baseServer.ClientsCounters.Remove(deviceId);

                                }
                            }
                        }
                    }

                }

            }
        }




        /// <summary>
        /// Asks the server to list attached Thumbking adapters and returns its answer, or null if
        /// none arrives within seven seconds; the server is started first when it is not running.
        /// </summary>
        public static List<string> GetConnectedThumbkingDevices()
        {
            string serverUri;
            try
            {
                StopTTK1Service();

                IDeviceDetection deviceDetectionObj = null;
                EventProxy eventProxy;
                BinaryClientFormatterSinkProvider clientProv;
                BinaryServerFormatterSinkProvider serverProv;
                TcpChannel tcpChan;
                BaseServer inst = BaseServerControl.GetBaseServerObject(null);
                 serverUri = "tcp://localhost:" + inst.PortNum + "/TTK2_server";


                if (!BaseServer.IsServerRunning())
                {
                    inst.StartServer();

                }

                clientProv = new BinaryClientFormatterSinkProvider();
                serverProv = new BinaryServerFormatterSinkProvider();
                // Low limits the types that the channel's receiving side will deserialize.
                serverProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

                eventProxy = new EventProxy();
                eventProxy.ConnectedDevices += eventProxy_ConnectedDevices;

                Hashtable channelProperties = new Hashtable();
                channelProperties["name"] = "remotingClient_Thumbking_DeviceDetection";
                // Port 0 lets the system choose a free port for receiving the detection callback.
                channelProperties["port"] = 0;
                tcpChan = new TcpChannel(channelProperties, clientProv, serverProv);
               
                

                // The channel is registered once per process and is found by its name. On later
                // calls the new channel is not registered, and its listener is stopped so it holds
                // no port.
                if (!IsChannelRegistered(tcpChan))
                {
                    ChannelServices.RegisterChannel(tcpChan, false);

                    if (RemotingConfiguration.IsWellKnownClientType(typeof(IServerObject)) == null)
                    {
                        RemotingConfiguration.RegisterWellKnownClientType(new WellKnownClientTypeEntry(typeof(IServerObject), serverUri));
                    }
                }
                else
                {
                    tcpChan.StopListening(null);
                }

                // GetObject only builds a proxy; the subscription on the next line is the first
                // remote call.
                deviceDetectionObj = (IDeviceDetection)Activator.GetObject(typeof(IDeviceDetection), serverUri);
                deviceDetectionObj.ConnectedDevices += eventProxy.LocallyHandleConnectedDevices;

                

          
                // Reset and clearing come before DetectDevices, so a leftover signal or list
                // cannot pass as this call's answer. On timeout WaitOne returns false and
                // devicesList stays null.
                operationCompletedEvent.Reset();
                devicesList = null;
                inst.DetectDevices();
                operationCompletedEvent.WaitOne(7000);

                eventProxy.ConnectedDevices -= eventProxy_ConnectedDevices;
                deviceDetectionObj.ConnectedDevices -= eventProxy.LocallyHandleConnectedDevices;

                return devicesList;
            }
            catch (Exception ex)
            {
                
                throw ex;
            }
        }



        #endregion

        #region private functions


        /// <summary>
        /// Resets only the bookkeeping: the counters on the server object for a null id and the
        /// Thumbking map. No device is closed and mcuInterface is left untouched.
        /// </summary>
        private static void CloseAllOpenInterfaces()
        {
            try
            {
                BaseServer inst = BaseServerControl.GetBaseServerObject(null);
                inst.McuDirectCnt = 0;
                inst.ClientsCounter = 0;

                if (inst.ThumbkingDirectCounters != null)
                {
                    inst.ThumbkingDirectCounters.Clear();
                }

                if (inst.ClientsCounters != null)
                {
                    inst.ClientsCounters.Clear();
                }

                if (thumbkingInterfaces != null)
                {
                    thumbkingInterfaces.Clear();
                }

                
            }
            catch (Exception ex)
            {
                
                throw ex;
            }
        }

        /// <summary>
        /// Matches by the fixed name rather than by instance, since each detection builds a new
        /// TcpChannel.
        /// </summary>
        private static bool IsChannelRegistered(TcpChannel tcpChan)
        {
                if (tcpChan != null)
                {
                    foreach (IChannel chan in ChannelServices.RegisteredChannels)
                    {
                        if (chan.ChannelName == "remotingClient_Thumbking_DeviceDetection")
                        {
                            return true;
                        }
                    }
                }
            return false;
        }

        /// <summary>
        /// Prefers the first reported adapter. Failing that, it returns the first map key if that
        /// entry holds a direct interface, and otherwise null.
        /// </summary>
        private static string GetFirstThumbkingDevice()
        {

            List<string> allConnectedTks = GetConnectedThumbkingDevices();

            if (allConnectedTks != null && allConnectedTks.Count > 0)
            {
                return allConnectedTks[0];
            }



            if (thumbkingInterfaces != null && thumbkingInterfaces.Count != 0)
            {
                string firstDeviceId = thumbkingInterfaces.Keys.First();
                if (thumbkingInterfaces[firstDeviceId] is HardwareDeviceThumbkingDirect)
                {
                    return firstDeviceId;
                }
            }

            return null;

        }

        /// <summary>
        /// The list is stored before the event is set, so the released waiter reads it.
        /// </summary>
        private static void eventProxy_ConnectedDevices(List<string> devices)
        {

            devicesList = devices;
            operationCompletedEvent.Set();
        }



        /// <summary>
        /// Stop only requests the stop, and the half-second sleep is the only wait, so the service
        /// may still be stopping on return. A missing service is ignored.
        /// </summary>
        private static void StopTTK1Service()
        {
            ServiceController ttk1ControllerServiceObj = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "TTkServer");
            if (ttk1ControllerServiceObj != null)
            {
                if (ttk1ControllerServiceObj.Status.Equals(ServiceControllerStatus.Running) ||
                    ttk1ControllerServiceObj.Status.Equals(ServiceControllerStatus.StartPending) ||
                    ttk1ControllerServiceObj.Status.Equals(ServiceControllerStatus.ContinuePending))
                {
                    try
                    {
                        ttk1ControllerServiceObj.Stop();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        public static void StopServer()
        {
            BaseServer inst = BaseServerControl.GetBaseServerObject(null);
            inst.StopServer();
        }
        #endregion

    }
}
