/*
 * Runs as a Windows service that, on each timer tick, can ping the remote machine named in the RMS
 * setting and then checks the OMSDK, OMCFG and HealthService services on it. OnStart reads the
 * configuration and builds the WMI searchers and the ServiceController that the ticks reuse. For
 * each service, the tick sets a start mode other than Auto back to automatic and queries again to
 * confirm the change. It then starts a stopped service or resumes a paused one. Results go to the
 * event log under fixed event IDs, and SendEmail fills configured templates from fields that the
 * checks leave set.
 */
using System;
using System.Net.Mail;
using System.ServiceProcess;
using System.Management;
using EventLogger;
using RMSPing;
using System.Timers;


namespace OMWatcher
{
    public partial class OMWacther_Service : ServiceBase
    {
        
        private string _RMS;
        private string _EnablePingCheck;
        /// <summary>
        /// Allows the ping-failure email. It is cleared once that email is sent and set again when
        /// the ping succeeds or when the failure count wraps, so an outage does not send an email
        /// on every tick.
        /// </summary>
        private bool _SendPingEmail = true;
        /// <summary>
        /// Set by CheckService for the service it is checking. It decides whether the confirmation
        /// event is logged and which email a restart sends.
        /// </summary>
        private bool _WasNotAuto;
        /// <summary>
        /// Counts failed pings, starting from 9, so that the first failure reaches 10 and alerts at
        /// once.
        /// </summary>
        private int _EventCounter;
        /// <summary>
        /// Holds the last state that was repaired. SendEmail reads it as format argument {1}, and
        /// for a ping email it may still hold the value from an earlier repair.
        /// </summary>
        private string _ServiceStatus;
        private string _StartMode;
        private System.Management.ManagementScope ms;
        private SelectQuery sqOMSDK;
        private SelectQuery sqOMCFG;
        private SelectQuery sqHS;
        private System.Management.ManagementObjectSearcher qsOMSDK;
        private System.Management.ManagementObjectSearcher qsOMCFG;
        private System.Management.ManagementObjectSearcher qsOMHS;
        private System.ServiceProcess.ServiceController controller;
        private Eventlogger _WriteToEventlog = new Eventlogger();
        private MailMessage message;
        private SmtpClient smtp;
        //Create new instance of RMSPing class
        private RMSPing.RMSPing _RMSPing = new RMSPing.RMSPing();
        /// <summary>
        /// Lists the services each tick checks. The same array also serves as the lock object, so
        /// that no two ticks check services at once.
        /// </summary>
        private string[] _OMServices = new string[] { "OMSDK", "OMCFG", "HealthService" };


        public OMWacther_Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            // Every WMI path and every ServiceController call targets the machine named here.
            _RMS = System.Configuration.ConfigurationSettings.AppSettings["RMS"];

            //Instatiate objects that will be reused through the service (these are assigned new values (WhereEval) on service start so that
            //when the user changes values in the config they can be loaded with changing them).
            controller = new System.ServiceProcess.ServiceController();
            controller.MachineName = _RMS;
            // Builds a cimv2 path on the remote machine. For a setting of srv1, the path is
            // \\srv1\root\cimv2.
            ms = new ManagementScope(@"\\" + _RMS + @"\root\cimv2");
            sqOMSDK = new SelectQuery
                ("SELECT * FROM Win32_Service WHERE Name = 'OMSDK'");
            sqOMCFG = new SelectQuery
                ("SELECT * FROM Win32_Service WHERE Name = 'OMCFG'");
            sqHS = new SelectQuery
                ("SELECT * FROM Win32_Service WHERE Name = 'HealthService'");

            qsOMSDK = new ManagementObjectSearcher(ms, sqOMSDK);
            qsOMCFG = new ManagementObjectSearcher(ms, sqOMCFG);
            qsOMHS = new ManagementObjectSearcher(ms, sqHS);

            // Compared later to the exact string "True", so any other casing turns the ping check
            // off.
            _EnablePingCheck = System.Configuration.ConfigurationSettings.AppSettings["EnablePing"];
            // Starts below 10, so that the first failed ping makes 10 and triggers the alert.
            _EventCounter = 9;
            // The value is in milliseconds. A missing or zero setting converts to 0, and setting
            // Interval to 0 throws, so the service then fails to start. The same value is also the
            // timeout for service-state waits.
            OMWTimer.Interval = Convert.ToDouble(System.Configuration.ConfigurationSettings.AppSettings["PollInterval"]);
            OMWTimer.Enabled = true;
        }

        protected override void OnStop()
        {
            // Only stops further ticks. A tick that is already checking services runs on to its
            // end.
            OMWTimer.Enabled = false;
            
        }

        private void OMWTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            // When pinging is on, a failed ping ends the tick before any service check. A host
            // that cannot be reached is therefore reported once, not as three WMI errors.
            if (_EnablePingCheck == "True")
            {
                string PingReply = _RMSPing.PingGo(_RMS);
                // The count only rises on ticks that ping. It is reset to 9 on success or after
                // the wrap below.
                _EventCounter = _EventCounter + 1;
               
                if (PingReply != "Success")
                {


                    // Example of consecutive failures: 10 sends the email and clears the flag. 11
                    // to 19 stay silent. 20 fails the flag test and falls through to the reset to
                    // 9, so the next failure reaches 10 and emails again. That is one alert every
                    // 11 failed ticks.
                    if ((_EventCounter % 10 == 0) && (_SendPingEmail == true))
                    {
                        _WriteToEventlog.WriteToEventlog
                            (@"An error has occured whilst pinging the RMS. This error can be triggered by one of the following;"
                            + System.Environment.NewLine + System.Environment.NewLine
                            + " * The RMS server may be offline and unavailable. If this is the case, OpsMgr is not functioning "
                            + System.Environment.NewLine + " * The firewall service may be blocking ICMP traffic.", 1, 15151);
                        
                        SendEmail("PingFail", "");
                        _SendPingEmail = false;
                    }
                    else if (_EventCounter >= 20)
                    {
                       
                        _EventCounter = 9;
                        _SendPingEmail = true;
                    }
                    return;
                }
                else
                {
                    // Any success re-arms the alert, so a new outage alerts on its first failed
                    // ping.
                    _EventCounter = 9;
                    _SendPingEmail = true;
                }
            }
            
            //A service's wait may last a poll: skip this tick while the last one still checks the services.
            if (!System.Threading.Monitor.TryEnter(_OMServices))
            { return; }
            try
            {
                // An exception from CheckService that escapes its own try, such as a failing WMI
                // query, ends this loop, so the remaining services wait for the next tick.
                foreach (string OMService in _OMServices)
                {
                    CheckService(OMService);
              }
            }

            catch (Exception ex)
            {
                // Event 15150 covers WMI or access failures while the services are queried.
                _WriteToEventlog.WriteToEventlog(@"An error has occured whilst querying the OpsMgr services on the RMS. This error can be triggered by one of the following;" + System.Environment.NewLine + System.Environment.NewLine + @" * WMI is not functioning correctly on the RMS" + System.Environment.NewLine + @" * The Service Account used to run OMWatcher does not have Administrative rights on the RMS" + System.Environment.NewLine + @" * The server you are querying does not have any OpsMgr related services installed" + System.Environment.NewLine + System.Environment.NewLine + "See below for further information:" + System.Environment.NewLine + ex.Message + ex.Source + ex.InnerException + ex.HelpLink + System.Environment.NewLine + "If you are unable to resolve this issue, please send an email to support@vendor.example. Please paste in the information for this Event.", 1, 15150);

            }
            finally
            { System.Threading.Monitor.Exit(_OMServices); }
        }

        /// <summary>
        /// Check the status of and OpsMgr service on a remote RMS
        /// </summary>
        /// <param name="ServiceName"></param>
        private void CheckService(string ServiceName)
        {
               // Reset for each service, so that a start-mode fix on one service does not change
               // the messages for the next.
               _WasNotAuto = false;
               //Select the required service
                ManagementObjectSearcher CurrentObject;
               // Picks the searcher that OnStart prepared. The timer only passes names from
               // _OMServices, so the empty fallback is not reached from there.
               if (ServiceName == "OMSDK")
               { CurrentObject = qsOMSDK; }
               else if (ServiceName == "OMCFG")
               { CurrentObject = qsOMCFG; }
               
               else if (ServiceName == "HealthService")
               { CurrentObject = qsOMHS; }
               else
               { CurrentObject = new ManagementObjectSearcher(); }


               // Runs the WMI query on the remote machine. A failure here throws out of
               // CheckService into the tick's catch, which logs event 15150.
               ManagementObjectCollection queryCollection = CurrentObject.Get();

                //Check if the StartMode of the required serivce is 'not Auto' and correct if
                //this is the case.
                foreach (ManagementObject mo in queryCollection)
                {
                 // Win32_Service reports the automatic start mode as "Auto", while ChangeStartMode
                 // takes "Automatic" as its argument, so the two strings differ on purpose.
                 if(Convert.ToString(mo.GetPropertyValue("StartMode")) != "Auto")
                 {
                     _StartMode = Convert.ToString(mo.GetPropertyValue("StartMode"));
                    ManagementBaseObject inParams = mo.GetMethodParameters("ChangeStartMode");

                    inParams["startmode"] = "Automatic";

                    // The WMI method result is not inspected here. Whether the change worked is
                    // judged only by the query that follows.
                    ManagementBaseObject outParams = mo.InvokeMethod("ChangeStartMode",inParams, null);
                    
                    _WriteToEventlog.WriteToEventlog("The " + ServiceName + " service is currently set to " + _StartMode + ". OMWatcher will attempt to rectify this issue by setting the " + ServiceName + " service to Automatic." + System.Environment.NewLine + "Please look for an event with ID 15153 to confirm that the service has been set to Automatic.", 1, 15152);
                    inParams.Dispose();
                    outParams.Dispose();
                    _WasNotAuto = true;
                 }  
                }

                   queryCollection.Dispose();
                   queryCollection = null;
                
                   // double check to confirm that the service has indeed been repair and was in a 'Not Auto' state
                   //Identical 'foreach' used to double check that the service has been success repaired.
                    queryCollection = CurrentObject.Get();
                       // Event 15153 is logged only when this call changed the mode and the fresh
                       // query now shows Auto. A change that failed leaves only event 15152.
                       foreach (ManagementObject mo in queryCollection)
                       {
                             if(Convert.ToString(mo.GetPropertyValue("StartMode")) == "Auto" && _WasNotAuto)
                             {   
                                    _WriteToEventlog.WriteToEventlog("The " + ServiceName + " service has successfully been set to Automatic.", 3, 15153);
                             }
                        }
                       queryCollection.Dispose();
                       queryCollection = null;
                       CurrentObject.Dispose();
                       CurrentObject = null;
                       GC.Collect();

                        //Check if the selected service is running or not and repair if not.
                        controller.ServiceName = ServiceName;

                        // Only errors from service control are caught here. They are logged under
                        // 15154, the same ID as the stop notice.
                        try
                        {

                            // States other than Stopped and Paused, such as Running or a pending
                            // state, need no action.
                            if (controller.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped))
                            {
                                _WriteToEventlog.WriteToEventlog
                                    ("The " + ServiceName + " service is stopped." + System.Environment.NewLine
                                    + "OMWatcher will now attempt to repair this issue by restarting the " + ServiceName
                                    + " service." + System.Environment.NewLine 
                                    + "Please look for an event with ID 15155 to confirm that the service has been restarted successfully.", 1, 15154);
                                // Set before SendEmail is called, because the email templates read
                                // it as argument {1}.
                                _ServiceStatus = "Stopped";
                                controller.Start();
                                // If the service does not reach Running within one poll interval,
                                // WaitForStatus throws. The catch below then logs the error, and
                                // no recovery event or email follows.
                                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(OMWTimer.Interval));
                                
                                // A service that was both stopped and not automatic gets the
                                // combined StopNotAuto email instead of event 15155 and the
                                // Stopped email.
                                if (_WasNotAuto)
                                { SendEmail("StopNotAuto", ServiceName); }
                                else
                                {
                                 _WriteToEventlog.WriteToEventlog
                                     ("The OMWatcher service has recovered the " + ServiceName + " service which had " 
                                                                 + _ServiceStatus + ". The service is now Running.", 3, 15155);

                                 SendEmail("Stopped", ServiceName); 
                                }
                            }
                            
                            else if(controller.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Paused))
                            {
                                _ServiceStatus = "Paused"; 
                                // Resumes a paused service. It is logged and emailed like a
                                // restart, but the start mode is not considered.
                                controller.Continue();
                                controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(OMWTimer.Interval));
                               
                                //Log and Email Sending Code
                                _WriteToEventlog.WriteToEventlog("The OMWatcher service has recovered the " + ServiceName + " service which had " + _ServiceStatus + ". The service is now Running.", 3, 15155);
                                
                                SendEmail("Paused", ServiceName);
                            }
            }
                      
                       catch (Exception ex)
                       {
                           _WriteToEventlog.WriteToEventlog(ex.Message + ex.Source + ex.InnerException + ex.HelpLink, 1, 15154);
                       }


                }


        /// <summary>
        /// Builds and sends one email whose subject and body come from configured templates. The
        /// placeholders are {0} service name, {1} last repaired state, {2} last seen start mode and
        /// {3} the RMS setting.
        /// </summary>
        private void SendEmail(string ServiceStatus, string OMServiceName)
        {
            message = new MailMessage();
            string Body;
            string _Subject;
            string _To;
            string _From;
            string _SMTP;

            
            // Stopped and Paused share one template pair. Each caller passes one of the four
            // handled kinds, so exactly one branch sets the text.
            if (ServiceStatus == "Stopped" | ServiceStatus == "Paused")
            {
                Body =  System.Configuration.ConfigurationSettings.AppSettings["StoppedBody"];
                 _Subject =System.Configuration.ConfigurationSettings.AppSettings["StoppedSubject"];
                 _Subject = String.Format(_Subject, OMServiceName, _ServiceStatus, _StartMode, _RMS);
                 Body = String.Format(Body, OMServiceName, _ServiceStatus, _StartMode, _RMS);
                 message.Subject = _Subject;
                message.Body = Body;
            }
            
            if (ServiceStatus == "StopNotAuto")
            {
                 Body =  System.Configuration.ConfigurationSettings.AppSettings["StopNotAutoBody"];
                 Body = String.Format(Body, OMServiceName, _ServiceStatus, _StartMode, _RMS);
                 _Subject =System.Configuration.ConfigurationSettings.AppSettings["StopNotAutoSubject"];
                 _Subject = String.Format(_Subject, OMServiceName, _ServiceStatus, _StartMode, _RMS);
                 message.Subject = _Subject;
                message.Body = Body;
            }
            
            if (ServiceStatus == "PingFail")
            {
                 Body =  System.Configuration.ConfigurationSettings.AppSettings["PingFailBody"];
                 Body = String.Format(Body, OMServiceName, _ServiceStatus, _StartMode, _RMS);
                 _Subject =System.Configuration.ConfigurationSettings.AppSettings["PingFailSubject"];
                 _Subject = String.Format(_Subject, OMServiceName, _ServiceStatus, _StartMode, _RMS);
                 message.Subject = _Subject;
                message.Body = Body;
            }


            _To = System.Configuration.ConfigurationSettings.AppSettings["To"];
            _From = System.Configuration.ConfigurationSettings.AppSettings["From"];
            _SMTP = System.Configuration.ConfigurationSettings.AppSettings["SMTP"];
            
            // The To setting goes through MailAddressCollection.Add, which also accepts a
            // comma-separated list of addresses.
            message.To.Add(_To);
            message.From = new MailAddress(_From);
            smtp = new SmtpClient(_SMTP);
           
            // Sends synchronously on the timer thread. An SMTP failure during a service check is
            // caught by the surrounding catch and logged instead of an email being sent.
            smtp.Send(message);
            smtp = null;
        }
    }
}
