/*
 * Exchange routing agent that reroutes a message's recipients through a destination domain chosen
 * from the sender's domain or full address. The constructor reads a diagnostic level from the
 * registry and loads three tables from files under the Exchange install path. The resolved-message
 * handler only reads those tables afterwards. Messages whose AuthAs header value is in the ignore
 * list, or whose sender matches no routing entry, are left alone. Recipients in the sender's
 * internal group keep normal routing, and every other recipient gets an override.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Microsoft.Exchange.SBR
{
    public class OwnRoutingAgent : RoutingAgent
    {
        private RegistryKey eventLogRegKey = null;
        /// <summary>
        /// Stays -1 when the registry key or its General value is missing, which is below every
        /// RoutingDebugLevel, so no event is written in that case.
        /// </summary>
        private int eventLogLevel = -1;

        /// <summary>
        /// The machine-scope install path and the file path are joined directly, with no separator
        /// inserted between them.
        /// </summary>
        private string OverrideSettingsFileName = Environment.GetEnvironmentVariable("ExchangeInstallPath", EnvironmentVariableTarget.Machine) + "TransportRoles\\agents\\Custom\\Microsoft.Exchange.SBR.OverrideSettings.config";
        private string InternalDomainsFileName = Environment.GetEnvironmentVariable("ExchangeInstallPath", EnvironmentVariableTarget.Machine) + "TransportRoles\\agents\\Custom\\Microsoft.Exchange.SBR.InternalDomains.config";
        private string IgnoreAuthAsFileName = Environment.GetEnvironmentVariable("ExchangeInstallPath", EnvironmentVariableTarget.Machine) + "TransportRoles\\agents\\Custom\\Microsoft.Exchange.SBR.IgnoreAuthAs.config";

        /// <summary>
        /// Keyed by lowercased sender domain or full sender address; the value is the destination
        /// domain used for the override.
        /// </summary>
        private Dictionary<string, string> _RoutingTable;
        /// <summary>
        /// Maps a lowercased domain to a group ID; a sender and recipient whose domains share an ID
        /// are not rerouted.
        /// </summary>
        private Dictionary<string, string> _InternalDomains;
        /// <summary>
        /// Lowercased AuthAs header values for which the handler does nothing.
        /// </summary>
        private string[] _IgnoreAuthAsValues;

        public OwnRoutingAgent()
        {
            eventLogRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\MSExchangeSbrAgent\Diagnostics");

            if (eventLogRegKey != null)
            {
                if (eventLogRegKey.GetValue("General") != null)
                {
                    // The value is cast straight to int; the installer writes 0, which also
                    // disables every log call because the lowest level is 1.
                    eventLogLevel = (int)eventLogRegKey.GetValue("General");
                    if (eventLogLevel >= (int)RoutingDebugLevel.always) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Event logging set to level " + eventLogLevel + ".");
                }
                eventLogRegKey.Close();
            }

            // Each table load drops empty lines and lines starting with #, then lowercases the
            // rest. The two dictionary files split each line on ';' into key and value, so a line
            // without ';' or a repeated key throws and ends construction.
            OnResolvedMessage +=
                new ResolvedMessageEventHandler(ownRoutingAgent_OnResolvedMessage);

            // Load ignore table
            _IgnoreAuthAsValues = (from line in File.ReadAllLines(IgnoreAuthAsFileName) where !string.IsNullOrEmpty(line) where !line.StartsWith("#") select line.ToLower()).ToArray();

            // Load internal secondary domain table
            _InternalDomains = (from line in File.ReadAllLines(InternalDomainsFileName) where !string.IsNullOrEmpty(line) where !line.StartsWith("#") select line.ToLower() into groupid select groupid.Split(';')).ToDictionary(items => items[0], items => items[1]);

            // Load rerouting table
            _RoutingTable = (from line in File.ReadAllLines(OverrideSettingsFileName) where !string.IsNullOrEmpty(line) where !line.StartsWith("#") select line.ToLower() into route select route.Split(';')).ToDictionary(items => items[0], items => items[1]);
        }

        /// <summary>
        /// Runs once per message after recipients are resolved, reading the tables loaded by the
        /// constructor without changing them.
        /// </summary>
        void ownRoutingAgent_OnResolvedMessage(
            ResolvedMessageEventSource source, QueuedMessageEventArgs e)
        {
            try
            {
                // Left empty only when neither lookup below matches, a case the early return
                // already excludes.
                string routingdomain = "";
                // Sender address and domain are lowercased to match the lowercased table keys.
                string fromaddress = e.MailItem.FromAddress.ToString().ToLower();
                string fromdomain = e.MailItem.FromAddress.DomainPart.ToLower();
                string messageid = e.MailItem.Message.MessageId.ToString();
                string subject = e.MailItem.Message.Subject.ToString();

                // find X-MS-Exchange-Organization-AuthAs header
                Header AuthAsHeader = e.MailItem.Message.MimeDocument.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-AuthAs");

                if (eventLogLevel >= (int)RoutingDebugLevel.full) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Entering OnResolved for message " + messageid + " (\"" + subject + "\").", EventLogEntryType.Information, 1);

                // Exact match against the lowercased ignore list; if the header is absent,
                // AuthAsHeader is null, reading Value throws, and the catch below takes over.
                if (!(_IgnoreAuthAsValues.Contains(AuthAsHeader.Value.ToLower())))
                {
                    if (eventLogLevel >= (int)RoutingDebugLevel.all) EventLog.WriteEntry("Microsoft.Exchange.SBR", "\"X-MS-Exchange-Organization-AuthAs\" header for message " + messageid + " (\"" + subject + "\"):\n" + AuthAsHeader.Value.ToLower(), EventLogEntryType.Information, 1);

                    // exit if domain and mail address are not in the routing table
                    if (!(_RoutingTable.ContainsKey(fromdomain) || _RoutingTable.ContainsKey(fromaddress)))
                    {
                        if (eventLogLevel >= (int)RoutingDebugLevel.full) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Exiting OnResolved for message " + messageid + " (\"" + subject + "\"):\nSender email domain or address not found in rerouting table.\nSBR agent is not processing this mail.", EventLogEntryType.Information, 8);
                        return;
                    }

                    // statistics via event log
                    int override_ext = 0;
                    int override_int = 0;
                    int internal_dom = 0;
                    // After the loop all_recips equals override_ext + override_int + internal_dom,
                    // the figures reported in the statistics event.
                    int all_recips = 0;

                    // find override destination for domain or mail address
                    if (_RoutingTable.ContainsKey(fromdomain))
                    {
                        if (eventLogLevel >= (int)RoutingDebugLevel.advanced) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Sender email domain " + fromdomain + " for message " + messageid + " (\"" + subject + "\") is in rerouting table.", EventLogEntryType.Information, 2);
                        routingdomain = _RoutingTable[fromdomain];
                    }

                    if (_RoutingTable.ContainsKey(fromaddress))
                    {
                        if (eventLogLevel >= (int)RoutingDebugLevel.advanced) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Sender email address " + fromaddress + " for message " + messageid + " (\"" + subject + "\") is in rerouting table.", EventLogEntryType.Information, 2);
                        routingdomain = _RoutingTable[fromaddress];
                    }

                    // override routing
                    RoutingDomain rd = new RoutingDomain(routingdomain);
                    // Null when the sender's domain is not in the internal table; Equals then
                    // returns false for every internal recipient, so each of them is rerouted.
                    string fromgroupid;
                    _InternalDomains.TryGetValue(fromdomain, out fromgroupid);
                    // The single RoutingDomain built above is shared by every override set in this
                    // loop.
                    foreach (EnvelopeRecipient er in e.MailItem.Recipients)
                    {
                        if (_InternalDomains.ContainsKey(er.Address.DomainPart.ToLower()))
                        {
                            // Group IDs compare ignoring case; equal IDs leave the recipient on
                            // its normal route.
                            if (_InternalDomains[er.Address.DomainPart.ToLower()].Equals(fromgroupid, StringComparison.OrdinalIgnoreCase))
                            {
                                if (eventLogLevel >= (int)RoutingDebugLevel.debug) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Not overriding recipient " + er.Address.ToString() + " on " + messageid + " (\"" + subject + "\"):\nGroupID " + fromgroupid + " is equal.", EventLogEntryType.Information, 4);
                                internal_dom++;
                            }
                            else
                            {
                                if (eventLogLevel >= (int)RoutingDebugLevel.debug) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Overriding recipient " + er.Address.ToString() + " on " + messageid + " (\"" + subject + "\"):\nRecipient's GroupID " + _InternalDomains[er.Address.DomainPart.ToLower()].ToLower() + " is not equal to sender's GroupID " + fromgroupid + ".", EventLogEntryType.Information, 4);
                                // Same override as the external branch below; only the counter
                                // differs.
                                RoutingOverride ro = new RoutingOverride(rd, DeliveryQueueDomain.UseRecipientDomain);
                                source.SetRoutingOverride(er, ro);
                                override_int++;
                            }
                        }
                        else
                        {
                            if (eventLogLevel >= (int)RoutingDebugLevel.debug) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Overriding recipient " + er.Address.ToString() + " on " + messageid + " (\"" + subject + "\"):\nRecipient not defined internal.", EventLogEntryType.Information, 4);
                            RoutingOverride ro = new RoutingOverride(rd, DeliveryQueueDomain.UseRecipientDomain);
                            source.SetRoutingOverride(er, ro);
                            override_ext++;
                        }
                        all_recips++;
                    }

                    // Written at basic, the lowest level, so any positive registry setting
                    // produces this summary.
                    if (eventLogLevel >= (int)RoutingDebugLevel.basic) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Statistics for message " + messageid + " (\"" + subject + "\"):\n" + all_recips + " recipients checked for rerouting.\n" + override_ext + " external recipients were rerouted.\n" + override_int + " internal recipients were rerouted because GroupIDs were not equal.\n" + internal_dom + " internal recipients were not rerouted because GroupIDs were equal.", EventLogEntryType.Information, 5);

                    if (eventLogLevel >= (int)RoutingDebugLevel.full) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Exiting OnResolved for message " + messageid + " (\"" + subject + "\").", EventLogEntryType.Information, 8);
                }
                else
                {
                    // Ignored messages get no overrides and are logged only at full level or
                    // above.
                    if (eventLogLevel >= (int)RoutingDebugLevel.full) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Exiting OnResolved for message " + messageid + " (\"" + subject + "\"):\nX-MS-Exchange-Organization-AuthAs header \"" + AuthAsHeader.Value.ToLower() + "\" found in ignore table.\nSBR agent is not processing this mail.", EventLogEntryType.Information, 8);
                    return;
                }
            }
            catch (Exception cont_e)
            {
                // Any exception stops processing of the remaining recipients and is not rethrown;
                // it is logged only at advanced level or higher, as an Information entry.
                if (eventLogLevel >= (int)RoutingDebugLevel.advanced) EventLog.WriteEntry("Microsoft.Exchange.SBR", "Exception (OnResolved): " + cont_e.Message + "\n" + cont_e.StackTrace, EventLogEntryType.Information, 10);
            }
        }
    }
}
