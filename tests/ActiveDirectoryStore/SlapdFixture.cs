using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Melvator.Configuration;
using Melvator.DrasaVio.DataStore.ActiveDirectory;
using Microsoft.Win32;

namespace Security.Tests.ActiveDirectoryStore
{
    /// <summary>
    /// The stand-in directory (stubs/slapd/slapd.sh) with a fresh database on a free loopback
    /// port, and a store connected to it with the settings the service would give it.
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        public const string Admin = "CN=admin,DC=example,DC=com";
        public const string Partition = "DC=DrasaVio,DC=example,DC=com";
        public const string PolicyPath = @"Software\Policies\Melvator Software\DrasaVio";
        public readonly int Port = TestEnvironment.FreePort();
        public readonly ActiveDirectoryDataStore Store;
        readonly string folder = Path.Combine(TestEnvironment.Root, "slapd-" + Guid.NewGuid().ToString("N"));
        static readonly string Script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SlapdFixture).Assembly.Location),
            "..", "..", "..", "..", "stubs", "slapd", "slapd.sh"));

        public SlapdFixture()
        {
            Run("/bin/sh", Script + " start " + folder, null);
            Store = Connect("secret", Port);
        }

        public void Dispose()
        {
            Store.Dispose();
            Run("/bin/sh", Script + " stop " + folder, null);
        }

        /// <summary>
        /// Writes the service's shipped registry-ad policy key, pointed at this directory, and hands it
        /// back open; the caller deletes PolicyPath when done.
        /// </summary>
        public RegistryKey WriteShippedPolicy()
        {
            string shipped = Path.Combine(Path.GetDirectoryName(typeof(SlapdFixture).Assembly.Location),
                "registry-ad", "LocalMachine", "software", "policies", "melvator software", "drasavio", "values.xml");
            RegistryKey policy = Registry.LocalMachine.CreateSubKey(PolicyPath);
            foreach (XElement value in XDocument.Load(shipped).Root.Elements("value"))
                policy.SetValue((string)value.Attribute("name"), value.Value);
            policy.SetValue("DomainControllerName", "127.0.0.1:" + Port);
            return policy;
        }

        public static DictionaryConfiguration Settings(string password, int port)
        {
            var settings = new DictionaryConfiguration();
            settings["DomainControllerName"] = "127.0.0.1:" + port;
            settings["DomainControllerUsername"] = Admin;
            settings["DomainControllerPassword"] = password;
            settings["DomainControllerPartition"] = Partition;
            settings["DomainControllerSealing"] = "false";
            settings["CustomLdapSource"] = "true";
            return settings;
        }

        public static ActiveDirectoryDataStore Connect(string password, int port)
        {
            var store = new ActiveDirectoryDataStore();
            store.Configure(Settings(password, port));
            store.Connect();
            return store;
        }

        /// <summary>
        /// Runs an ldap-utils tool (ldapsearch, ldapadd) as the directory's administrator.
        /// </summary>
        public string Ldap(string tool, string arguments, string input = null)
        {
            return Run(tool, string.Format("-x -H ldap://127.0.0.1:{0}/ -D {1} -w secret {2}", Port, Admin, arguments), input);
        }

        string Run(string file, string arguments, string input)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.EnvironmentVariables["SLAPD_PORT"] = Port.ToString();
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + arguments + ": " + error);
                return output;
            }
        }
    }
}
