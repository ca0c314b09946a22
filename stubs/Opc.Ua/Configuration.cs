// Stand-in for the OPC UA .NET stack: the client configuration, loaded from its XML file, and the endpoint types.
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Opc.Ua
{
    public class SecurityConfiguration
    {
        public bool RejectSHA1SignedCertificates { get; set; }
        public ushort MinimumCertificateKeySize { get; set; }
    }

    public class ApplicationConfiguration
    {
        public SecurityConfiguration SecurityConfiguration { get; set; }
    }

    public class EndpointDescription
    {
        public EndpointDescription(string url)
        {
            EndpointUrl = url;
        }

        public string EndpointUrl { get; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
    }

    public class EndpointConfiguration
    {
        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) => new EndpointConfiguration();
    }

    public class ConfiguredEndpoint
    {
        /// <summary>
        /// The collection and the endpoint configuration are ignored here.
        /// </summary>
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
        }

        public EndpointDescription Description { get; }
    }
}

namespace Opc.Ua.Configuration
{
    public abstract class IApplicationMessageDlg
    {
        public abstract void Message(string text, bool ask);
        public abstract Task<bool> ShowAsync();
    }

    public static class ApplicationInstance
    {
        public static IApplicationMessageDlg MessageDlg { get; set; }

        public static async Task<ApplicationConfiguration> LoadAppConfig(bool silent, string filePath, ApplicationType applicationType,
            Type configurationType, bool applyTraceSettings, object passwordProvider)
        {
            try
            {
                var root = XDocument.Load(filePath).Root;
                var security = root.Element(root.Name.Namespace + "SecurityConfiguration");
                var name = (string)root.Element(root.Name.Namespace + "ApplicationName");
                if (root.Name.LocalName != "ApplicationConfiguration" || security == null || string.IsNullOrEmpty(name))
                    throw new FormatException("Not an ApplicationConfiguration with an ApplicationName and a SecurityConfiguration: " + filePath);

                // The real stack loads the whole configuration from the file; this stub reads none
                // of its settings and returns a default SecurityConfiguration once the root,
                // ApplicationName and SecurityConfiguration are found.
                return new ApplicationConfiguration { SecurityConfiguration = new SecurityConfiguration() };
            }
            catch (Exception error)
            {
                if (silent)
                    return null;
                var text = "Could not load the configuration file: " + error.Message;
                if (MessageDlg != null)
                {
                    MessageDlg.Message(text, false);
                    await MessageDlg.ShowAsync();
                }
                throw new InvalidOperationException(text);
            }
        }
    }
}
