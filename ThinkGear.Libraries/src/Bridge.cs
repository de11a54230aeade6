using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using ThinkGear.Formatters;
using RalvoVia.ThinkGear;
using System.Text.RegularExpressions;
using System.IO.Ports;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using NLog;
using RalvoVia;
using System.IO;


namespace ThinkGear.Libraries
{
    public class Bridge
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region Defines

        // Default host to use
        public const string DEFAULT_HOST = "127.0.0.1";

        // Default port to use
        public const Int32 DEFAULT_PORT = 13854;

        // Delay between installing and removing TGC Clients
        private const Int32 CLIENT_TRACK_INTERVAL = 250;

        // Delay between receiving from TGC Clients
        private const Int32 CLIENT_RECEIVE_INTERVAL = 100;

        // Delay between sending dummy messages to TGC Clients
        private const Int32 KEEPALIVE_INTERVAL = 500;

        // Delay between checking Device connections
        private const Int32 HEADSET_TRACK_INTERVAL = 399;

        // Timeout in ms for reconnecting to device
        private const Int32 HEADSET_TIMEOUT = 30000;

        // How high we will search for port numbers
        private const Int32 PORT_NUMBER_LIMIT = 100;

        #endregion

        #region Members

        private byte[] policyResponse;

        // Network variables used for server
        private IPAddress address;
        private TcpListener server;

        // Store the list of clients for the bridge.
        private List<TgcClient> tgcClients;

        // Packet Output Formatter
        private ThinkGear.Formatters.IPacketGenerator outFormat;

        // Handle to various threads that are used for communication
        private Thread clientConnect;
        private Thread clientTransmit;
        private Thread clientReceive;
        private Thread headsetConnect;

        //Handle the device port names
        private string[] portNames;

        // Handle to ThinkGear connector library and device.
        private RalvoVia.ThinkGear.Connector connector;

        private volatile RalvoVia.ThinkGear.Device device;

        private int connectRetryCount;

        private string headsetPortName;

        private byte[] receiveBuffer;

        private ClientConfiguration currentConfig;

        private DateTime packetLastReceived;

        public string applicationDataPath;

        private RalvoVia.BrainDb brainDb;
        

        #endregion

        #region Events

        public event EventHandler ServerStarted =
            delegate { };

        public event EventHandler ServerStopped =
            delegate { };

        public event EventHandler HeadsetConnected = 
            delegate { };

        public event EventHandler HeadsetScanning = 
            delegate { };

        public event EventHandler HeadsetStatusNotification =
            delegate { };

        public event EventHandler HeadsetDisconnected = 
            delegate { };

        public event EventHandler HeadsetConnectionError =
            delegate { };

        public event EventHandler ClientConnected =
            delegate { };

        public event EventHandler ClientDisconnected =
            delegate { };

        public event EventHandler ErrorCleared = 
            delegate { };
        #endregion

        #region Internal members
        public enum ConnectorScanState
        {
            Idle,
            NotScanning,
            Scanning
        }

        private volatile ConnectorScanState scanState = ConnectorScanState.Idle;

        // Flag indicating executation of listening thread
        private volatile bool enableClientConnect = true;
        private volatile bool enableClientTransmit = true;
        private volatile bool enableClientReceive = true;
        private volatile bool enableHeadsetConnect = true;
        private volatile bool enableListenerTransmit = true;

        private volatile bool headsetError = false;
        private volatile bool headsetSearching = false;
        private volatile bool timeoutNotificationSent = false;

        private readonly String policyResponseString =
            "<?xml version=\"1.0\"?>\n" +
            "<!DOCTYPE cross-domain-policy SYSTEM \"http://www.macromedia.com/xml/dtds/cross-domain-policy.dtd\">\n" +
            "<cross-domain-policy>\n" +
            "<allow-access-from domain=\"*\" to-ports=\"*\" />\n" +
            "</cross-domain-policy>\0";
        #endregion

        #region Bridge Constructor
        public Bridge()
        {
            applicationDataPath =
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            applicationDataPath = System.IO.Path.Combine(applicationDataPath, "RalvoVia, Inc.");
            applicationDataPath = System.IO.Path.Combine(applicationDataPath, "ThinkGear Connector");

            // Create the directory if it does not exist
            if (!System.IO.Directory.Exists(applicationDataPath))
            {
                System.IO.Directory.CreateDirectory(applicationDataPath);
            }

            brainDb = new RalvoVia.BrainDb(applicationDataPath);
            
            // Create a new configuration
            currentConfig = new ClientConfiguration();

            // Create a new list to hold client connections
            tgcClients = new List<TgcClient>();

            // Create a new formatter. By default, we use 
            // Thinkgear.BinaryPacketFormatter
            outFormat = new ConnectorBinaryPacketFormatter();
            outFormat.EnableRawOutput = false;
            outFormat.EnableMentalEffort = false;
            outFormat.EnableFamiliarity = false;
            outFormat.MentalEffortAndFamiliaryOutputRate = 1;

            // Precalculate the response for cross-domain policy file requests.
            policyResponse = new UTF8Encoding().GetBytes(policyResponseString);

            // Default portNames to the full list of available port names.
            RefreshPortNames();

            connector = new RalvoVia.ThinkGear.Connector();
            connector.DeviceConnected += new EventHandler<RalvoVia.ThinkGear.Connector.DeviceEventArgs>(OnDeviceConnected);
            connector.DeviceFound += new EventHandler<RalvoVia.ThinkGear.Connector.PortEventArgs>(OnDeviceFound);
            connector.DeviceNotFound += new EventHandler<EventArgs>(OnDeviceNotFound);
            connector.DeviceConnectFail += new EventHandler<EventArgs>(OnDeviceNotFound);
            connector.DeviceDisconnected += new EventHandler<RalvoVia.ThinkGear.Connector.DeviceEventArgs>(OnDeviceDisconnected);
            connector.DeviceValidating += new EventHandler<RalvoVia.ThinkGear.Connector.ConnectionEventArgs>(OnDeviceValidating);

            connectRetryCount = 0;

            // Buffer for storing received data from TGC clients.
            receiveBuffer = new Byte[8192];

            // Default old connectors to blink detection on. This is to keep
            // data consistent for old integrations.
            connector.SetBlinkDetectionEnabled(true);

        }
        #endregion


        #region Connector callbacks
        private void OnDeviceFound(object sender, EventArgs e)
        {
            // The OnDeviceConnected callback will handle state changes.
        }

        private void OnDeviceConnected(object sender, EventArgs e)
        {
            RalvoVia.ThinkGear.Connector.DeviceEventArgs ce = (RalvoVia.ThinkGear.Connector.DeviceEventArgs)e;

            device = ce.Device;
            ce.Device.DataReceived += new EventHandler<RalvoVia.ThinkGear.Device.DataEventArgs>(OnDataReceived);
            
            OnHeadsetConnected(device.PortName);

            logger.Info("Device {0} connected.", device.PortName);

            // Cease scanning .
            scanState = ConnectorScanState.NotScanning;
            connectRetryCount = 0;

            // Reset the packet received variable
            packetLastReceived = DateTime.UtcNow;
        }

        void OnDeviceValidating(object sender, EventArgs e)
        {
            RalvoVia.ThinkGear.Connector.ConnectionEventArgs ce = (RalvoVia.ThinkGear.Connector.ConnectionEventArgs)e;
            
            HeadsetScanning(this, new HeadsetEventArgs(((SerialPort)ce.Connection).PortName));
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            RalvoVia.ThinkGear.Connector.DeviceEventArgs ce = (RalvoVia.ThinkGear.Connector.DeviceEventArgs)e;

            // Lost connection.
            if (ce.Device.Equals(device))
            {
                device = null;

                if (timeoutNotificationSent)
                {
                    OnHeadsetConnectionError(ErrorEventArgs.ErrorType.TimeoutError);
                    timeoutNotificationSent = false;
                }
                else if (tgcClients.Count > 0)
                {
                    // Notify that this is an abrupt disconnection
                    OnHeadsetConnectionError(ErrorEventArgs.ErrorType.AbruptDisconnectError);
                    RefreshPortNames();

                    // Start scanning again
                    scanState = ConnectorScanState.Scanning;
                    connector.ConnectScan(HeadsetPortName);
                }
                else
                    OnHeadsetDisconnected(ce.Device.PortName);



            }
            scanState = ConnectorScanState.NotScanning;
            
            // There could have been a connection error. But the headset
            // player interprets it to mean the headset was disconnected.
        }

        private void OnDeviceNotFound(object sender, EventArgs e)
        {
            if (tgcClients.Count > 0)
            {
                OnHeadsetConnectionError(ErrorEventArgs.ErrorType.ScanError);
                RefreshPortNames();

                scanState = ConnectorScanState.Scanning;
                connector.ConnectScan(HeadsetPortName);
                logger.Info("Device connect fail. Retrying...");
            }
            else
            {
                // There are no clients, so stop scanning.
                scanState = ConnectorScanState.NotScanning; 
            }
        }

        private void OnDataReceived(object sender, RalvoVia.ThinkGear.Device.DataEventArgs e)
        {
            // Pack data and transmit to client
            DataRow[] dataRows = e.DataRowArray;
            foreach (DataRow data in dataRows)
            {
                if (data.Type == Code.BATTERY && data.Data[0] < 128)
                {
                    HeadsetStatusNotification(this, new StatusEventArgs(StatusEventArgs.StatusType.BatteryLow, 0));
                    logger.Info("Low battery packet received.");
                    break;
                }
            }

            byte[] packetToClient = outFormat.Packetize(dataRows);

            lock (brainDb) brainDb.recordData(dataRows);

            headsetSearching = false;
            foreach (DataRow data in dataRows)
            {
                if (data.Type == Code.UNKNOWN_212 && data.Data[0] == 1)
                {
                    headsetSearching = true;
                    logger.Debug("Dongle Searching Status Received.");
                }
                else if (data.Type == Code.UNKNOWN_212 && data.Data[0] == 0)
                {
                    logger.Debug("Dongle stanby Received. Reconnecting");
                    // Cannot find headset, reconnect.
                    byte[] command = { (Byte)'\xC2'};
                    connector.Send(((RalvoVia.ThinkGear.Device)sender).PortName, command);
                }
                else if (data.Type == Code.HEADSET_CANNOT_FIND)
                {
                    logger.Debug("Dongle Headsetnotfound Received. Reconnecting");
                    // Cannot find headset, reconnect.                    
                    byte[] command = { (Byte)'\xC2' };
                    connector.Send(((RalvoVia.ThinkGear.Device)sender).PortName, command);

                    connectRetryCount = connectRetryCount + 1;
                }
                else if (data.Type == Code.HEADSET_DISCONNECTED)
                {
                    logger.Debug("Dongle headsetdisconnect Received.");
                }
                else if (data.Type == Code.HEADSET_CONNECTED)
                {
                    logger.Debug("Dongle connect Received.");
                }
            }

            // Reset the watchdog timer if we received some legit data, or we know
            // the headset is searching. Also, pop off the time-out notification
            // if we started getting packets again.
            if ((dataRows.Length > 5) || headsetSearching)
            {
                packetLastReceived = DateTime.UtcNow;
            }
            else
            {
                // We don't know what data this is. Let's use it for our watchdog
                // timer, and time-out the headset if we don't see anything for a
                // while.
                if ((DateTime.UtcNow - packetLastReceived).TotalMilliseconds > HEADSET_TIMEOUT)
                {
                    if (!timeoutNotificationSent)
                    {
                        logger.Debug("Headset not sending any data!");
                        timeoutNotificationSent = true;
                        connector.Disconnect(device);
                    }
                }
            }

            // Loop through connected clients and send data
            TgcClient[] clientArray;
            // Must convert ArrayList to a type safe array for ForEach
            // to avoid explicit casting in lambda expressions.
            lock (tgcClients)
                clientArray = tgcClients.ToArray();
            foreach (TgcClient c in clientArray)
            {
                // Test whether this is a valid TgcClient. Things can be
                // removed from the tgcClients list between the time
                // we've started this thread and convert the array.
                if (c.client == null || !c.client.Connected)
                    continue;
                
                NetworkStream stream = c.client.GetStream();

                // Check if the client has hung up.
                if (c.client.Client.Poll(0, SelectMode.SelectRead))
                {
                    try
                    {
                        // Peek 1 byte to catch the disconnect
                        if (c.client.Client.Receive(new Byte[1], SocketFlags.Peek) == 0)
                        {
                            stream.Write(new Byte[] {(Byte)'\r'}, 0, 1);
                        }
                    }
                    catch (SocketException)
                    {
                        continue;
                    }                   
                }               

                // Using a try/catch for stream operation because we'll get a 
                // exception when we write to a client that has hung up.
                try
                {
                    packetToClient = c.formatter.Packetize(dataRows);

                    if (!(c.configuration.format == ClientConfiguration.Format.EventListener && !enableListenerTransmit))
                        stream.Write(packetToClient, 0, packetToClient.Length);
                }
                catch (System.IO.IOException io_e)
                {
                    Console.WriteLine("Non-fatal ioexception on stream write: " + io_e);
                }
                catch (Exception e2)
                {
                    Console.WriteLine("EXCEPTION on TCP stream write: " + e2);
                }
            }
        }

        #endregion

        #region Destructor
        // Destructor
        ~Bridge()
        {
            if (IsStarted)
                Stop();
        }
        #endregion

        #region Bridge public
        // Property to get list of available port names.
        public String[] PortNames
        {
            get
            {
                RefreshPortNames();
                return portNames;
            }
        }

        // Starts the Bridge and its worker threads

        public void Start(String address, Int32 port)
        {
            enableClientConnect = enableClientTransmit = enableClientReceive = enableHeadsetConnect = true;

            this.address = IPAddress.Parse(address);
            server = new TcpListener(this.address, port);
            server.Start();

            if ((clientTransmit == null) || !clientTransmit.IsAlive)
            {
                clientTransmit = new Thread(TransmitToClients);
                clientTransmit.Name = "clientTransmit thread";
                clientTransmit.Start();
            }

            if ((clientReceive == null) || !clientReceive.IsAlive)
            {
                clientReceive = new Thread(ReceiveFromClients);
                clientReceive.Name = "clientReceive thread";
                clientReceive.Start();
            }

            if ((clientConnect == null) || !clientConnect.IsAlive)
            {
                clientConnect = new Thread(TrackClients);
                clientConnect.Name = "clientConnect";
                clientConnect.Start();
            }

            if ((headsetConnect == null) || !headsetConnect.IsAlive)
            {
                headsetConnect = new Thread(TrackHeadset);
                headsetConnect.Name = "headsetConnect";
                headsetConnect.Start();
            }

            OnServerStarted();
        }
        public void ClearError()
        {
            if (headsetError)
            {
                ErrorCleared(this, EventArgs.Empty);
                headsetError = false;
            }

            CleanupHeadset();
        }

        // Stops all processing
        public void Stop()
        {
            // Kill the worker threads
            enableClientConnect = false;
            enableClientTransmit = false;
            enableClientReceive = false;
            enableHeadsetConnect = false;


            // Close down connections
            TgcClient[] clientArray;
            lock (tgcClients)
                clientArray = tgcClients.ToArray();
            foreach(TgcClient client in clientArray)
            {
                client.client.Close();
                OnClientDisconnected(client.client);
            }
            lock (tgcClients) tgcClients.Clear();

            server.Stop();

            // Cleanup headset if we have one
            if(device != null)
            {
                CleanupHeadset();
            
            }

            server = null;

            OnServerStopped();
            connector.Close();
        }

        // Query if server is started
        public Boolean IsStarted
        {
            get
            {
                return server != null;
            }
        }

        // Query whether a headset is connected or not
        public Boolean IsHeadsetConnected
        {
            get
            {
                return device != null;
            }
        }

        // Query how many clients are connected
        public Int32 ConnectedClients
        {
            get
            {
                return tgcClients.Count;
            }
        }

        public String HeadsetPortName
        {
            get
            {
                return headsetPortName;
            }
            set
            {
                headsetPortName = value;
            }
        }
        #endregion


        #region Local private method
        private void OnServerStarted()
        {
            ServerStarted(this, EventArgs.Empty);
        }

        private void OnServerStopped()
        {
            ServerStopped(this, EventArgs.Empty);
        }

        private void OnHeadsetConnected(String portName)
        {
            HeadsetConnected(this, new HeadsetEventArgs(portName));
        }

        private void OnHeadsetDisconnected(String portName)
        {
            headsetError = false;
            HeadsetDisconnected(this, new HeadsetEventArgs(portName));
        }

        private void OnHeadsetConnectionError(ErrorEventArgs.ErrorType e)
        {
            headsetError = true;
            HeadsetConnectionError(this, new ErrorEventArgs(e));
        }

        private void OnClientConnected(TcpClient c)
        {
            ClientConnected(this, new ClientEventArgs(c));
        }

        private void OnClientDisconnected(TcpClient c)
        {

            ClientDisconnected(this, new ClientEventArgs(c));
        }

        #endregion

        private void TrackClients()
        {
            // Track for incoming client connections to the Bridge
            while (enableClientConnect)
            {
                if (server.Pending())
                {
                    TgcClient newClient = new TgcClient(server.AcceptTcpClient());
                    lock (tgcClients)
                        tgcClients.Add(newClient);

                    OnClientConnected(newClient.client);
                }

                // Create a local list here so we can call ForEach with user lambda.
                List<TgcClient> disconnectedClients;
                lock (tgcClients)
                    disconnectedClients = tgcClients.FindAll(c => !c.client.Connected);

                // Disconnect and remove the discontinued TGC clients
                disconnectedClients.ForEach(c =>
                                  {
                                      lock (tgcClients)
                                          tgcClients.Remove(c);
                                      c.client.Close();
                                      OnClientDisconnected(c.client);
                                  });

                Thread.Sleep(CLIENT_TRACK_INTERVAL);
            }
        }

        private void ReceiveFromClients()
        {
            while (enableClientReceive)
            {
                // Check for any client input
                TgcClient[] clientArray;
                lock (tgcClients)
                {
                    // Must convert ArrayList to a type safe array for ForEach
                    // to avoid explicit casting in lambda expressions.
                    clientArray = tgcClients.ToArray();
                }
                foreach (TgcClient c in clientArray)
                {
                    if (c.client == null || !c.client.Connected)
                        continue;

                    NetworkStream stream = c.client.GetStream();

                    if (stream.DataAvailable)
                    {
                        int bytesRead;

                        // Used try/catches to prevent crashing when data is not
                        // valid JSON or when an unexpected field is encountered.
                        try
                        {
                            bytesRead = stream.Read(receiveBuffer, 0, receiveBuffer.Length);
                        }
                        catch (Exception e)
                        {
                            continue;
                        }

                        String stringData = System.Text.Encoding.UTF8.GetString(receiveBuffer, 0, bytesRead).Trim();
                        
                        // Test for policy file request.
                        if (stringData.Contains("<policy-file-request/>"))
                        {
                            try
                            {
                                stream.Write(policyResponse, 0, policyResponse.Length);
                            }
                            catch (Exception e)
                            {
                                continue;
                            }

                         
                        }
                        else
                        {   
                            switch(c.configuration.format){
                            case ClientConfiguration.Format.BinaryPacket:
                                try
                                {
                            ClientConfiguration clientconfig =
                                         (ClientConfiguration)JsonConvert.Import(typeof(ClientConfiguration), stringData);


                            ReconfigureOutput(clientconfig, c);
                        }
                        catch (JsonException ex)
                        {
                            Console.WriteLine(ex.ToString());
                        }
                            break;
                        case ClientConfiguration.Format.Json:
                                case ClientConfiguration.Format.EventListener:
                            //test for json command
                            try
                            {
                                Jayrock.Json.JsonObject jsonObj = 
                                        (Jayrock.Json.JsonObject)JsonConvert.Import(typeof(Jayrock.Json.JsonObject), stringData);

                                if (jsonObj.Contains("enableRawOutput") ||
                                    jsonObj.Contains("format"))
                                {
                                    ReconfigureOutput(
                                        (ClientConfiguration)JsonConvert.Import(typeof(ClientConfiguration), stringData), c);
                                }
                                else
                                {
                                    String responseString;
                                    lock (brainDb) responseString = brainDb.handleCommand(jsonObj);
                                    byte[] respBuffer = Encoding.UTF8.GetBytes(responseString);
                                    if (responseString.Contains("\"data\":") || responseString.Contains("\"eventId\":"))
                                    {
                                        //This indicated transmitting events to everyone registered
                                        TransmitToListeners(responseString);                                       
                                    }
                                    else
                                    {
                                        stream.Write(respBuffer, 0, respBuffer.Length);
                                        Console.WriteLine(responseString);
                                    }
                                }
                            }
                            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is IOException)
                            {
                                Console.WriteLine(ex.ToString());
                            }                                
                            break;
                            }
                        }
                    }
                }

                Thread.Sleep(CLIENT_RECEIVE_INTERVAL);
            }
        }

        private void TransmitToClients()
        {
            while (enableClientTransmit)
            {
                // Check for any client input
                TgcClient[] clientArray;
                lock (tgcClients)
                {
                    // Must convert ArrayList to a type safe array for ForEach
                    // to avoid explicit casting in lambda expressions.
                    clientArray = tgcClients.ToArray();
                }

                // Send dummy data. This is necessary to keep communication with clients.
                if (device == null || headsetSearching)
                {
                    foreach (TgcClient c in clientArray)
                    {
                        if (c.client == null || !c.client.Connected)
                            continue;

                        NetworkStream stream = c.client.GetStream();

                        byte[] dummyGoodPacket = new byte[0];
                        String statusString = "";
                        switch (scanState)
                        {
                            case ConnectorScanState.Scanning:
                            statusString = ",\"status\":\"scanning\"";
                            break;
                            case ConnectorScanState.NotScanning:
                            statusString = ",\"status\":\"notscanning\"";
                            break;
                            case ConnectorScanState.Idle:
                            statusString = ",\"status\":\"idle\"";
                            break;

                        }
                        switch(c.configuration.format){
                        case ClientConfiguration.Format.BinaryPacket:
                        dummyGoodPacket = new byte[8] { 
                            (Byte)'\xAA', (Byte)'\xAA', 
                            (Byte)'\x04',     // Length = 4
                            (Byte)'\x02',     // ExCode = 2
                            (Byte)'\xC8',     // Poor_signal = 200
                            (Byte)'\x03',     // Status = 3
                            (Byte)'\x40',     // Data
                            (Byte)'\xF2'      // Checksum = 242
                            };
                            break;
                        case ClientConfiguration.Format.Json:
                                dummyGoodPacket = Encoding.UTF8.GetBytes("{\"poorSignalLevel\":200" + statusString + "}\r");
                            break;

                        }

                        // Using a try/catch for stream operation because we'll get a 
                        // exception when we write to a client that has hung up.
                        try
                        {
                            stream.Write(dummyGoodPacket, 0, dummyGoodPacket.Length);
                        }
                        catch (System.IO.IOException io_e)
                        {
                            Console.WriteLine("Non-fatal ioexception on dummy stream write: " + io_e);
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine("EXCEPTION on dummy stream write: " + e2);
                        }
                    }
                }

                Thread.Sleep(KEEPALIVE_INTERVAL);
            }
        }

        private void TransmitToListeners(String s)
        {
            enableListenerTransmit = false;
            System.Threading.Thread.Sleep(100);
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(s);
            TgcClient[] clientArray;
            lock (tgcClients)
            {
                // Must convert ArrayList to a type safe array for ForEach
                // to avoid explicit casting in lambda expressions.
                clientArray = tgcClients.ToArray();
            }

            // Send the message in small chunks to every event listener.
            foreach (TgcClient c in clientArray)
            {
                if (c.client == null || !c.client.Connected)
                    continue;

                if (c.configuration.format == ClientConfiguration.Format.EventListener)
                {
                    NetworkStream stream = c.client.GetStream();
                    int chunkSize = 24, i, len;
                    for (i = 0; i < byteArray.Length; i += chunkSize)
                    {
                        if (byteArray.Length - i > chunkSize)
                            len = chunkSize;
                        else
                            len = byteArray.Length - i;
                        // Using a try/catch for stream operation because we'll get a 
                        // exception when we write to a client that has hung up.
                        try
                        {
                            stream.Write(byteArray, i, len);
                            System.Threading.Thread.Sleep(1);
                        }
                        catch (Exception io_e) when (io_e is System.IO.IOException || io_e is ObjectDisposedException)
                        {
                            Console.WriteLine("Non-fatal ioexception on dummy stream write: " + io_e);
                        }
                    }
                    try
                    {
                        stream.Write(new Byte[] { (Byte)'\r' }, 0, 1);
                    }
                    catch (Exception io_e) when (io_e is System.IO.IOException || io_e is ObjectDisposedException)
                    {
                        Console.WriteLine("Non-fatal ioexception on dummy stream write: " + io_e);
                    }
                }                                
            }
            enableListenerTransmit = true;
        }

        // We monitor the headset to see what the status of it should be. If theres
        // a client and there's no connected headset, we attempt to scan.
        private void TrackHeadset()
        {
            while (enableHeadsetConnect)
            {


                switch (scanState)
                {
                    case ConnectorScanState.Idle: // Idle state

                        if (tgcClients.Count > 0 && device == null &&
                            !connector.IsScanning && !headsetError)
                        {
                            scanState = ConnectorScanState.Scanning;
                            connector.ConnectScan(HeadsetPortName);
                        }

                        break;
                    case ConnectorScanState.NotScanning: // One time transition state
                        // Last attempt to connect failed. We have to clear all errors
                        // to allow us to connect further (scan). If we're still scanning,
                        // things get more complex due to threading (state is changed back to
                        // scanning shortly after a scan fail), but this should handle a scan
                        // timeout.
                        if (tgcClients.Count == 0)
                        {
                            ClearError();
                        }
                        break;
                    default:
                        break; // No particular action is required or desirable for this transition.
                }

                Thread.Sleep(HEADSET_TRACK_INTERVAL);
            }
        }

        private void CleanupHeadset()
        {
            // Disconnect headset only if we have one
            if (device != null)
                connector.Disconnect(device);

            scanState = ConnectorScanState.Idle;

            // Reset the notification flag
            timeoutNotificationSent = false;
        }

     
        // Returns full list of port names. Rather than using what
        // .net framework gives us directly, we'll attempt to cull the
        // port names based on what exists on a particular OS.
        private void RefreshPortNames()
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
            {
                // Default to a bluetooth connection on the path below.
                portNames = new String[1];
                portNames[0] = "/dev/tty.MindSet-DevB-1";
            }
            else
            {
                String[] availablePorts = SerialPort.GetPortNames();

                List<String> culledPorts = new List<String>();

                Regex rex = new Regex(@"COM[1-9][0-9]*");

                for (int i = 0; i < availablePorts.Length; i++)
                {
                    String port = rex.Match(availablePorts[i]).ToString();

                    if (port.Length != 0)
                        culledPorts.Add(port);
                }

                culledPorts.Sort(delegate(string x, string y)
                {
                    int i = int.Parse(x.Substring(3));
                    int j = int.Parse(y.Substring(3));
                    return i.CompareTo(j);
                });

                portNames = culledPorts.ToArray();
            }
        }

        private void ReconfigureOutput(ClientConfiguration c, TgcClient tgcc)
        {
            TgcClient[] clientArray;

            lock (tgcClients)
            {
                // Must convert ArrayList to a type safe array for ForEach
                // to avoid explicit casting in lambda expressions.
                clientArray = tgcClients.ToArray();
                foreach (TgcClient s in clientArray)
                {
                    
                    IPEndPoint endPt = (IPEndPoint)s.client.Client.RemoteEndPoint;
                    IPEndPoint endPt2 = (IPEndPoint)tgcc.client.Client.RemoteEndPoint;
                    if (endPt.Equals(endPt2))
                    {
                        tgcc.configuration = c;

                        switch(c.format){
                        case ClientConfiguration.Format.BinaryPacket:
                            tgcc.formatter = new ConnectorBinaryPacketFormatter();
                            break;
                        case ClientConfiguration.Format.Json:
                        case ClientConfiguration.Format.EventListener:
                            tgcc.formatter = new JsonPacketFormatter();
                        break;
                        }

                        tgcc.formatter.EnableRawOutput = c.enableRawOutput;
                        tgcc.formatter.EnableMentalEffort = c.enableMentalEffort;
                        tgcc.formatter.EnableFamiliarity = c.enableFamiliarity;
                        tgcc.formatter.MentalEffortAndFamiliaryOutputRate = c.setMentalEffortAndFamiliarityOutputRate;

                        if (c.enableMentalEffort)
                            connector.StartMentalEffort(c.setMentalEffortAndFamiliarityOutputRate);
                        if (c.enableFamiliarity)
                            connector.StartFamiliarity(c.setMentalEffortAndFamiliarityOutputRate);

                        tgcClients.Remove(s);
                        tgcClients.Add(tgcc);
                    }
                    
                }
            }
            



        }

        #region TGC Client Structure and config

        public class ClientConfiguration
        {
            public Boolean enableRawOutput;
            public Boolean enableMentalEffort;
            public Boolean enableFamiliarity;
            public Int32 setMentalEffortAndFamiliarityOutputRate;

            public Format format;
    
            // The packet formats we will support in this application
            public enum Format
            {
                Json,
                BinaryPacket,
                EventListener
            };
            
            public ClientConfiguration()
            {
                enableRawOutput = false;
                enableMentalEffort = false;
                enableFamiliarity = false;
                setMentalEffortAndFamiliarityOutputRate = 1;

                format = Format.BinaryPacket;
            } 

            public override string ToString()
            {
                return (        "Format: " + format.ToString() +
                        "\nRawEnabled: " + enableRawOutput +
                "\nMentalEffortEnabled: " + enableMentalEffort + 
                "\nFamiliarityEnabled: " + enableFamiliarity +
                "\nMentalEffortAndFamiliarityOutputRat: " + setMentalEffortAndFamiliarityOutputRate);
            }
        }

        // Structure to store each client connection
        // and their preferences
        public struct TgcClient
        {
            public TcpClient client;
            public ClientConfiguration configuration;
            public IPacketGenerator formatter;

            public TgcClient(TcpClient t)
            {
                client = t;
                configuration = new ClientConfiguration();
                formatter = new ConnectorBinaryPacketFormatter();
            }

            public TgcClient(TcpClient t, ClientConfiguration c)
            {
                client = t;
                configuration = c;
                formatter = new ConnectorBinaryPacketFormatter();
            }
        }
        #endregion
    }

}
