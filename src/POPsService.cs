/*
 * Runs a Windows service that sets up configuration and activation on a background task. It starts
 * network work only when activation info with a product key exists and the registration type is
 * assembler client or POS. The work is a socket listener, a hub connection and an address-change
 * watcher. Address changes rebuild the listener when its retry loop is idle. Stop, shutdown and
 * session end close both connections before returning.
 */
using ZENMETOR.Util;

using Iphlpapi;
using POPsAPI;
using POPsAPI.Common;

using POPsMiddleEast_Certify.Helper;
using POPsServiceClient;
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace POPsService
{
    public partial class POPsService : ServiceBase
    {
        /// <summary>
        /// This one instance is passed to both the socket and hub manager constructors.
        /// </summary>
        readonly CommandsReceiver commandsReceiver = new CommandsReceiver();
        private FirebaseManager firebaseManager;
        private SignalRManager signalManager;
        private SocketManager socketManager;
        private CNotifyAddrChange m_oNotifyAddrChange;
        /// <summary>
        /// Volatile because socketTaskRun is written by the listener's retry task and read by
        /// OnAddrChangedEvent on another thread.
        /// </summary>
        private volatile bool firebasetaskRun = false, socketTaskRun = false;

        public POPsService()
        {
            InitializeComponent();

            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
        }

        /// <summary>
        /// Runs the normal startup path outside the service control manager; OnStart ignores its
        /// arguments, so null is fine.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }
        protected override void OnStart(string[] args)
        {
            // Startup runs on a thread-pool task so OnStart returns at once; failures show up only
            // through WriteLog and Stop.
            Task.Run(() =>
            {
                try
                {
                    clsUtil.SetDomainCulture();
                    clsUtil.setempno("100000");
                    Initializer.Init(new Initializer.ApiConfig { DpTimeout = 300 }, orddisp: new OrdCommon());
                    clsConfig.initLang(clsUtil.readini("LOCALE", "LANG").ToUpper(), clsUtil.readini("LOCALE", "PRT_LANG").ToUpper());
                    ActiviationHelper.Init(clsConfig.GetPostype(), s => clsDBProcess.DBSelect(s), n => clsDBProcess.DBExec(n));
                    var reg_info = ActiviationHelper.GetInfo();

                    // GetUsername queries the activation info again and yields its product key, so
                    // a missing key skips all network work.
                    if (reg_info != null && GetUsername() != null)
                    {
                        if (reg_info.Type == RegType.AssemblerClient || reg_info.Type == RegType.POS)
                        {
                            BeginServiceWork();
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(ex.Message);
                    // Stopping runs OnStop, whose Disconnect tolerates managers that were never
                    // created.
                    Stop();
                }
            });
        }

        void BeginServiceWork()
        {
            // InitSignalR is async void, so the address-change listener starts without waiting for
            // the hub to connect.
            InitSocket();
            InitSignalR();
            StartNetworkChangeListener();
        }

        private void InitSocket()
        {
            try
            {
                // InitSocket is re-entered on address changes, so the old listener is shut down
                // before it is replaced.
                if (socketManager != null) { socketManager.ShutdownListener(); }

                socketManager = new SocketManager(TimeSpan.FromSeconds(30), commandsReceiver);
                // Set before the task starts, so an address change arriving now sees the loop as
                // running.
                socketTaskRun = true;
                Task.Run(async () =>
                {
                    try
                    {
                        // Retries every 10 seconds until listening; if the first two attempts
                        // fail, listening begins after about 20 seconds.
                        while (!socketManager.IsListening)
                        {
                            socketManager.StartReceiving();
                            await Task.Delay(10000);
                        }
                    }
                    finally
                    {
                        // Cleared both after listening succeeds and when StartReceiving throws, so
                        // a later address change rebuilds the listener.
                        socketTaskRun = false;
                    }
                });
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from Connect are caught here because callers cannot await an async void
        /// method.
        /// </summary>
        private async void InitSignalR()
        {
            try
            {
                if (signalManager != null) { signalManager.Close(); }

                var ipEndPoint = REST_Helper.GetSignalREndPoint();
                signalManager = new SignalRManager(ipEndPoint, GetUsername(), 30, commandsReceiver);
                signalManager.ReconnectAlways = true;
                await signalManager.Connect();
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        void InitFirebase()
        {
        }

        protected override void OnStop()
        {
            Disconnect();

            base.OnStop();
        }

        protected override void OnShutdown()
        {
            Disconnect();

            base.OnShutdown();
        }

        private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// Waits for its background task, so the listener and hub connection are closed before
        /// OnStop and OnShutdown return.
        /// </summary>
        void Disconnect()
        {
            Task.Run(() =>
            {
                try
                {
                    // Uses the same product-key test as startup, so without a key neither manager
                    // is touched.
                    if (GetUsername() != null)
                    {
                        socketManager?.ShutdownListener();
                        signalManager?.Close();
                    }
                }
                catch { }
            }).Wait();
        }

        public static void WriteLog(string log)
        {
            clsUtil.writeerrlog("[POPs Service]\t" + log);
        }

        /// <summary>
        /// Yields null when no activation info exists.
        /// </summary>
        public static string GetUsername() => ActiviationHelper.GetInfo()?.Product_Key;

        public static void WriteWindowsLog(string message)
        {
            using (var eventLog = new System.Diagnostics.EventLog("Application"))
            {
                eventLog.Source = "POPs Service";
                eventLog.WriteEntry(message);
            }
        }

        private void StartNetworkChangeListener()
        {
            // The notifier is created and subscribed once, so repeated calls never attach the
            // handler twice; Start runs every time.
            if (m_oNotifyAddrChange == null)
            {
                m_oNotifyAddrChange = new CNotifyAddrChange();
                m_oNotifyAddrChange.AddrChangedEvent += OnAddrChangedEvent;
            }
            m_oNotifyAddrChange.Start();
        }

        private void OnAddrChangedEvent(object sender, EventArgs e)
        {
            try
            {
                // Exceptions are swallowed so the handler never throws back into the notifier.
                if (!socketTaskRun)
                {
                    InitSocket();
                }
            }
            catch { }
        }
    }
}
