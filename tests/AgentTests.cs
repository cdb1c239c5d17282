/*
 * Tests the agent from SbrRoutingAgentFactory by writing its three config tables into a fresh
 * temporary working directory, routing test messages and reading each recipient's override. It
 * also checks event-log output at each diagnostics level and checks the assembly's installer. The
 * constructor records how the Diagnostics registry key was found and makes the temporary directory
 * current; Dispose switches back, deletes the directory and restores the key. CreateAgent has to
 * run after the constructor, because its paths are relative to that directory.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Win32;
using Xunit;

// The tests change the working directory, the environment and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.Exchange.SBR.Tests
{
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Under HKLM; its "General" value holds the diagnostics level that SetLevel writes for
        /// each test.
        /// </summary>
        private const string DiagnosticsKey = @"SYSTEM\CurrentControlSet\services\MSExchangeSbrAgent\Diagnostics";
        /// <summary>
        /// Internal domains with group IDs: contoso.com and litware.com share group 1, and
        /// fabrikam.com is alone in group 2.
        /// </summary>
        private const string Domains = "contoso.com;1\nfabrikam.com;2\nlitware.com;1\n";
        /// <summary>
        /// The text Route gives for an override to smarthost.example.net with the queue chosen by
        /// recipient domain.
        /// </summary>
        private const string Rerouted = "smarthost.example.net UseRecipientDomain";

        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// The highest key the constructor had to create, which Dispose deletes with everything
        /// below it; null when the whole path already existed.
        /// </summary>
        private readonly string createdKey;
        /// <summary>
        /// The "General" value found before the test, restored by Dispose; it is read only when the
        /// full key existed.
        /// </summary>
        private readonly object oldLevel;

        public AgentTests()
        {
            // The registry as found: the first key of the path that is missing, else the old level.
            string path = null;
            // Grows the path one part at a time ("SYSTEM", then "SYSTEM\CurrentControlSet", and so
            // on); only the first prefix that does not open is kept, since every longer one is
            // missing too.
            foreach (string part in DiagnosticsKey.Split('\\'))
            {
                path = path == null ? part : path + "\\" + part;
                if (createdKey == null && Registry.LocalMachine.OpenSubKey(path) == null)
                {
                    createdKey = path;
                }
            }
            oldLevel = createdKey == null ? Registry.LocalMachine.OpenSubKey(DiagnosticsKey).GetValue("General") : null;
            // Creates the key if needed and removes "General", so each test starts with no level
            // set.
            SetLevel(null);
            // A new random folder under the temp path becomes current, so the relative config
            // paths and log folders land inside it.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Directory.CreateDirectory("TransportRoles/agents/Custom");
        }

        public void Dispose()
        {
            string directory = Environment.CurrentDirectory;
            // Leaves the temporary directory before deleting it.
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(directory, true);
            // Clears the variable that EntriesAtLevel sets.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            if (createdKey != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(createdKey);
            }
            else
            {
                SetLevel(oldLevel);
            }
        }

        private static void SetLevel(object level)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DiagnosticsKey))
            {
                if (level == null)
                {
                    // The false argument makes a missing value no error.
                    key.DeleteValue("General", false);
                }
                else
                {
                    key.SetValue("General", level);
                }
            }
        }

        // Writes the tables, each behind a comment line and an empty line, and creates the agent as the server does.
        private static RoutingAgent CreateAgent(string overrideSettings, string ignoreAuthAs)
        {
            File.WriteAllText(@"TransportRoles\agents\Custom\Microsoft.Exchange.SBR.OverrideSettings.config", "# sender;routing domain\n\n" + overrideSettings);
            File.WriteAllText(@"TransportRoles\agents\Custom\Microsoft.Exchange.SBR.InternalDomains.config", "# domain;GroupID\n\n" + Domains);
            File.WriteAllText(@"TransportRoles\agents\Custom\Microsoft.Exchange.SBR.IgnoreAuthAs.config", "# AuthAs\n\n" + ignoreAuthAs);
            return new SbrRoutingAgentFactory().CreateAgent(new SmtpServer());
        }

        // Raises OnResolvedMessage as the transport does; gives each recipient's override, or null.
        private static string[] Route(RoutingAgent agent, string sender, string authAs, params string[] recipients)
        {
            // The AuthAs header is added only for a non-null authAs; the blank line and body
            // follow the headers.
            string headers = "Message-ID: <1@test>\nSubject: test\n" + (authAs == null ? "" : "X-MS-Exchange-Organization-AuthAs: " + authAs + "\n");
            MailItem mailItem = new MailItem(sender, recipients, new EmailMessage(new StringReader(headers + "\nbody")));
            agent.RaiseResolvedMessage(mailItem);
            // For example, an override to smarthost.example.net gives exactly Rerouted.
            return mailItem.Recipients.Select(r => r.RoutingOverride == null ? null : r.RoutingOverride.RoutingDomain + " " + r.RoutingOverride.DeliveryQueueDomain).ToArray();
        }

        [Fact]
        public void ReroutesOutsideAndOtherGroupRecipientsBySender()
        {
            // contoso.com senders go to smarthost.example.net, and no AuthAs value is ignored.
            RoutingAgent agent = CreateAgent("contoso.com;smarthost.example.net\n", "");

            string[] routes = Route(agent, "Alice@Contoso.com", "Internal", "bob@fabrikam.com", "carol@litware.com", "dan@outside.example.org");

            // Traced with the group table: the sender is in group 1, so fabrikam.com (group 2) is
            // rerouted, litware.com (group 1) is not, and outside.example.org is rerouted; the
            // mixed-case sender is expected to match the contoso.com entry.
            Assert.Equal(new string[] { Rerouted, null, Rerouted }, routes);
        }

        [Fact]
        public void RulesOfTheTables()
        {
            // Holds a domain entry and an address entry for contoso.com, plus an address entry for
            // a sender outside the internal domains, with "Partner" as the only ignored AuthAs
            // value.
            RoutingAgent agent = CreateAgent("contoso.com;domain.example.net\nalice@contoso.com;smarthost.example.net\nnora@northwind.example.com;smarthost.example.net\n", "Partner\n");

            // A sender address entry wins over its domain's entry.
            Assert.Equal(new string[] { Rerouted }, Route(agent, "alice@contoso.com", "Internal", "dan@outside.example.org"));
            // A sender outside the internal domains reroutes internal recipients too.
            Assert.Equal(new string[] { Rerouted, Rerouted }, Route(agent, "nora@northwind.example.com", "Internal", "bob@fabrikam.com", "dan@outside.example.org"));
            // A sender in neither table gets no override.
            Assert.Equal(new string[] { null }, Route(agent, "erin@other.example.com", "Internal", "dan@outside.example.org"));
            // An ignored AuthAs value, in any case, stops all overrides.
            Assert.Equal(new string[] { null, null }, Route(agent, "alice@contoso.com", "PARTNER", "bob@fabrikam.com", "dan@outside.example.org"));
        }

        /// <summary>
        /// Sets the level, points the event log at a folder of its own for that level so entries
        /// from other calls stay apart, routes one message to an outside recipient, and returns the
        /// Application entries, or none when that log was never created.
        /// </summary>
        private static EventLogEntry[] EntriesAtLevel(int level, string authAs)
        {
            SetLevel(level);
            // Under Mono, a "local:" value selects an event log kept as files in the given
            // directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.GetFullPath("log" + level));
            Route(CreateAgent("contoso.com;smarthost.example.net\n", ""), "alice@contoso.com", authAs, "dan@outside.example.org");
            return EventLog.Exists("Application") ? new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray() : new EventLogEntry[0];
        }

        [Fact]
        public void WritesDiagnosticsByLevel()
        {
            // At level 0 nothing is written, not even the log itself.
            Assert.Empty(EntriesAtLevel(0, "Internal"));

            EventLogEntry statistics = Assert.Single(EntriesAtLevel(1, "Internal"));
            Assert.Equal("Microsoft.Exchange.SBR", statistics.Source);
            Assert.Equal(5, statistics.InstanceId);

            // An exception while routing stays in the agent and is written from level 3.
            Assert.Contains(EntriesAtLevel(3, null), e => e.InstanceId == 10);
        }

        [Fact]
        public void InstallerSetsLevelZeroAndRegistersTheEventSource()
        {
            // Set first so the check at the end shows the installer replaced it with 0.
            SetLevel(3);

            // As installutil makes it.
            Installer installer = typeof(SbrRoutingAgentFactory).Assembly.GetTypes()
                .Where(t => TypeDescriptor.GetAttributes(t).Contains(RunInstallerAttribute.Yes))
                .Select(t => (Installer)Activator.CreateInstance(t)).Single();

            // Only the constructor has run and Install is never called, so the level must be
            // written when the installer is created.
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(DiagnosticsKey).GetValue("General"));
            // The installer is expected to hold exactly one child, an EventLogInstaller.
            EventLogInstaller eventLog = Assert.IsType<EventLogInstaller>(Assert.Single(installer.Installers.Cast<Installer>()));
            Assert.Equal("Microsoft.Exchange.SBR", eventLog.Source);
            Assert.Equal("Application", eventLog.Log);
        }
    }
}
