// Stand-in for the OPC UA .NET stack: a client session and browser, served by a SimulatedController in this process.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Opc.Ua.Client
{
    public class Session
    {
        private readonly SimulatedController controller;
        private bool closed;

        private Session(SimulatedController controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// The real Session.Create opens a connection to the endpoint; this one only looks the URL
        /// up among SimulatedControllers in this process and ignores the configuration, identity,
        /// timeout and locales.
        /// </summary>
        public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            string sessionName, uint sessionTimeout, object identity, IList<string> preferredLocales)
        {
            var url = endpoint.Description.EndpointUrl;
            var controller = SimulatedController.At(url);
            if (controller == null)
                return Task.FromException<Session>(new ServiceResultException(StatusCodes.BadServerNotConnected, "no controller at " + url));
            return Task.FromResult(new Session(controller));
        }

        internal SimulatedController Controller
        {
            get
            {
                if (closed)
                    throw new ServiceResultException(StatusCodes.BadSessionClosed, "the session is closed");
                return controller;
            }
        }

        public StatusCode Close()
        {
            if (closed)
                return new StatusCode(StatusCodes.BadSessionClosed);
            closed = true;
            return new StatusCode(StatusCodes.Good);
        }

        public void Read(object requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
            out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            var server = Controller;
            results = new DataValueCollection();
            results.AddRange(nodesToRead.Select(server.Read));
            diagnosticInfos = new DiagnosticInfoCollection();
        }

        public void Write(object requestHeader, WriteValueCollection nodesToWrite,
            out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            var server = Controller;
            results = new StatusCodeCollection();
            results.AddRange(nodesToWrite.Select(server.Write));
            diagnosticInfos = new DiagnosticInfoCollection();
        }
    }

    public class Browser
    {
        private readonly Session session;

        public Browser(Session session)
        {
            this.session = session;
        }

        public BrowseDirection BrowseDirection { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public bool ContinueUntilDone { get; set; }

        /// <summary>
        /// The filter properties above are ignored here, and every child of the node comes back.
        /// </summary>
        public ReferenceDescriptionCollection Browse(NodeId nodeId) => session.Controller.Browse(nodeId);
    }
}
