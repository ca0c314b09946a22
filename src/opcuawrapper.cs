using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SumoOpc
{
    #region Structs
    /// <summary>
    /// Information about the address space of an OPC server.
    /// </summary>
    public struct BrowseInfo
    {
        /// <summary>
        /// Array of string identifiers for all nodes that are readable. This array will be sized appropriately to fit all nodes.
        /// </summary>
        public string[] Identifiers;
        /// <summary>
        /// Array of <see cref="DataType"/>s for all nodes that are readable. This array will be sized appropriately to fit all nodes.
        /// </summary>
        public DataType[] DataTypes;
        /// <summary>
        /// Array of booleans indicating whether each node is an array for all nodes that are readable. This array will be sized appropriately to fit all nodes.
        /// </summary>
        public bool[] ArrayFlags;
        /// <summary>
        /// List of error descriptions for nodes that it was not able to read on while building the identifier list.
        /// </summary>
        public List<string> Unbrowsable;
    }

    /// <summary>
    /// Information about the values and status codes of a certain set of reads or writes.
    /// </summary>
    public struct OpcInfo
    {
        /// <summary>
        /// List of the string-based node identifiers of this set of nodes to work with.
        /// </summary>
        public string[] Identifiers;
        /// <summary>
        /// List of the values read off or to be written to the server in the same order as the identifiers list.
        /// </summary>
        public object[] Values;
        /// <summary>
        /// List of the OPC status codes from the read or write in the same order as the identifiers list.
        /// </summary>
        public uint[] StatusCodes;
    };
    #endregion

    #region WrapperInstance

    /// <summary>
    /// An instance of the wrapper that may be connected to an OPC-UA server and provide an address space.
    /// </summary>
    public sealed class WrapperInstance
    {
        internal Session Session { get; set; }
        /// <summary>
        /// Stays null until Browse runs. Read, Write and WriteString look identifiers up here, so
        /// Browse must run first; otherwise the lookup throws and the call returns an error.
        /// </summary>
        internal Dictionary<string, NodeInfo> BrowseData { get; set; }
    }

    /// <summary>
    /// Information about the address space of an OPC server within a WrapperInstance.
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// Textual representation of the path of this node within the address space. For example: "Main_Folder.Subfolder.Nodename"
        /// </summary>
        public string Path;
        /// <summary>
        /// The NodeId that indicates the location of this node within the address space.
        /// </summary>
        public NodeId Id;
        public NodeClass NodeClass;
        public DataType DataType;
        /// <summary>
        /// Whether this node is an array or a scalar value. Will be -1 in the case of scalars; 0 or greater in the case of arrays.
        /// </summary>
        public int ValueRank;
        /// <summary>
        /// ValueRanks.Scalar is -1.
        /// </summary>
        public bool IsScalar => ValueRank == ValueRanks.Scalar;

        public override string ToString()
        {
            return Path;
        }
    }
    #endregion

    #region OPC Data Types
    /// <summary>
    /// Enum representing the data types supported by this wrapper.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Invalid is -1 and the rest number from 0 in declared order. Reordering or inserting
        /// members changes the numbers callers see.
        /// </summary>
        Invalid = -1,
        Double,
        Single,
        SByte,
        Byte,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Boolean,
        String,
        DateTime,
        UtcTime,
    }
    #endregion

    #region Exported wrapper functions

    public static class OpcUaWrapper
    {
        #region Private types and members
        private const string SessionErrorMessage = "No OPC connection established.";
        #endregion

        #region Wrapper helper functions
        /// <summary>
        /// Attempts to create a new <see cref="WrapperInstance"/>, and connect to a server.
        /// </summary>
        /// <param name="configFile">The configuration .xml file to feed the OPC-UA configuration from.</param>
        /// <param name="serverUrl">Protocol URL to connect to.</param>
        /// <returns>A tuple of possible error in <paramref name="item1"/>, and the <see cref="WrapperInstance"/> in <paramref name="item2"/>.</returns>
        public static (IError, WrapperInstance) Connect(string configFile, string serverUrl)
        {
            try
            {
                return RawConnect(configFile, serverUrl, null);
            }
            catch (Exception error)
            {
                string msg = error.Message;
                // Appends every inner exception's message, one per line, so the cause wrapped by a
                // blocking Result call is not lost behind its generic outer message.
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    msg += "\n" + inner.Message;
                return (new WrapperError("Connection error:\n" + msg), null);
            }
        }

        /// <summary>
        /// Attempts to create a new <see cref="WrapperInstance"/>, and connect to a server.
        /// </summary>
        /// <param name="configFile">The configuration .xml file to feed the OPC-UA configuration from.</param>
        /// <param name="serverUrl">Protocol URL to connect to.</param>
        /// <param name="messageCallback">Function to call whenever the OPC-UA client should output a message.</param>
        /// <returns>A tuple of possible error in <paramref name="item1"/>, and the <see cref="WrapperInstance"/> in <paramref name="item2"/>.</returns>
        public static (IError, WrapperInstance) ConnectVerbose(string configFile, string serverUrl, Action<string> messageCallback)
        {
            try
            {
                return RawConnect(configFile, serverUrl, messageCallback);
            }
            catch (Exception error)
            {
                string msg = error.Message;
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    msg += "\n" + inner.Message;
                return (new WrapperError("Connection error:\n" + msg), null);
            }
        }

        /// <summary>
        /// Disconnect from the OPC server on this <see cref="WrapperInstance"/>.
        /// </summary>
        /// <returns>An <see cref="IError"/> upon error.</returns>
        public static IError Close(this WrapperInstance winst)
        {
            if (winst.Session == null)
                return new WrapperError(SessionErrorMessage);

            // The Session reference is kept after closing, so later calls still pass the null
            // check.
            var res = winst.Session.Close();
            if (StatusCode.IsBad(res))
                return new WrapperError("Session close error: " + res.Code.ToString());

            return null;
        }

        /// <summary>
        /// Browse an OPC-UA server, to attempt to build a list of nodes and what data types they have.
        /// </summary>
        /// <returns>A tuple of possible error in <paramref name="item1"/>, and the resulting <see cref="BrowseInfo"/> in <paramref name="item2"/>.</returns>
        public static (IError, BrowseInfo) Browse(this WrapperInstance winst, string identifier)
        {
            if (winst.Session == null)
                return (new WrapperError(SessionErrorMessage), new BrowseInfo());

            try
            {
                return (null, RawBrowse(winst, identifier));
            }
            catch (Exception error)
            {
                string msg = error.Message;
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    msg += "\n" + inner.Message;
                return (new WrapperError("Browse error:\n" + msg), new BrowseInfo());
            }
        }

        /// <summary>
        /// Read values off an OPC server, given an already filled-in <see cref="OpcInfo"/> structure determining which nodes to read.
        /// </summary>
        /// <param name="opcInfo">Instance of <see cref="OpcInfo"/> that specifies which values to read.</param>
        /// <returns>An <see cref="IError"/> if any error occurs.</returns>
        public static IError Read(this WrapperInstance winst, OpcInfo opcInfo)
        {
            if(winst.Session == null)
                return new WrapperError(SessionErrorMessage);

            // Values and StatusCodes must be at least as long as Identifiers. OpcInfo is copied by
            // value, but its arrays are shared, so results written by index reach the caller.
            if (opcInfo.Identifiers == null || opcInfo.Identifiers.Length == 0)
                return null;

            try
            {
                RawRead(winst, opcInfo);
                return null;
            }
            catch (Exception error)
            {
                string msg = error.Message;
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    msg += "\n" + inner.Message;
                return new WrapperError("Read error:\n" + msg);
            }
        }

        /// <summary>
        /// Write values to an OPC server, given an already filled-in <see cref="OpcInfo"/> structure determining which nodes to write.
        /// </summary>
        /// <param name="opcInfo">Instance of <see cref="OpcInfo"/> that specifies which values to write and what the values.</param>
        /// <returns>An <see cref="IError"/> if any error occurs.</returns>
        public static IError Write(this WrapperInstance winst, OpcInfo opcInfo)
        {
            if (winst.Session == null)
                return new WrapperError(SessionErrorMessage);

            if (opcInfo.Identifiers == null || opcInfo.Identifiers.Length == 0)
                return null;

            try
            {
                RawWrite(winst, opcInfo);
                return null;
            }
            catch (Exception error)
            {
                string msg = error.Message;
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    msg += "\n" + inner.Message;
                return new WrapperError("Write error:\n" + msg);
            }
        }

        /// <summary>
        /// Write values to an OPC server, given an already filled-in <see cref="OpcInfo"/> structure determining
        /// which nodes to write. The values of the given <see cref="OpcInfo"/> structure should be converted from
        /// a string to their respective types, as described by the node types in <paramref name="winst"/>.
        /// </summary>
        /// <param name="opcInfo">Instance of <see cref="OpcInfo"/> that specifies which values to write.</param>
        /// <returns>An <see cref="IError"/> if any error occurs.</returns>
        public static IError WriteString(this WrapperInstance winst, OpcInfo opcInfo)
        {
            if (winst.Session == null)
                return new WrapperError(SessionErrorMessage);

            if (opcInfo.Identifiers == null || opcInfo.Identifiers.Length == 0)
                return null;

            try
            {
                // Conversion must run before RawWrite, since RawWrite sends each value exactly as
                // stored.
                ConvertValues(winst, opcInfo);
                RawWrite(winst, opcInfo);
                return null;
            }
            catch (Exception error)
            {
                string msg = error.Message;
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    msg += "\n" + inner.Message;
                return new WrapperError("Write error:\n" + msg);
            }
        }

        /// <summary>
        /// Replaces entries in the caller's Values array in place. A Convert failure throws partway
        /// through, leaving earlier entries already converted and nothing written.
        /// </summary>
        private static void ConvertValues(WrapperInstance winst, OpcInfo opcInfo)
        {
            for(int i = 0; i < opcInfo.Identifiers.Length; i++)
            {
                string id = opcInfo.Identifiers[i];
                // Identifiers absent from the browse data are left unconverted; RawWrite then
                // marks them BadNodeIdUnknown.
                if(winst.BrowseData.TryGetValue(id, out var nodeInfo))
                {
                    switch(nodeInfo.DataType)
                    {
                        case DataType.Double:
                            // NumberStyles.Any with the invariant culture accepts "1,234.5" as
                            // 1234.5 and "1.5e3" as 1500. If parsing fails, the value is left as
                            // given.
                            if (!double.TryParse(opcInfo.Values[i].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed_double))
                                continue;
                            opcInfo.Values[i] = parsed_double;
                            break;
                        case DataType.Single:
                            if (!float.TryParse(opcInfo.Values[i].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed_single))
                                continue;
                            opcInfo.Values[i] = parsed_single;
                            break;
                        case DataType.SByte:
                            opcInfo.Values[i] = Convert.ToSByte(opcInfo.Values[i]);
                            break;
                        case DataType.Byte:
                            opcInfo.Values[i] = Convert.ToByte(opcInfo.Values[i]);
                            break;
                        case DataType.Int16:
                            opcInfo.Values[i] = Convert.ToInt16(opcInfo.Values[i]);
                            break;
                        case DataType.UInt16:
                            opcInfo.Values[i] = Convert.ToUInt16(opcInfo.Values[i]);
                            break;
                        case DataType.Int32:
                            opcInfo.Values[i] = Convert.ToInt32(opcInfo.Values[i]);
                            break;
                        case DataType.UInt32:
                            opcInfo.Values[i] = Convert.ToUInt32(opcInfo.Values[i]);
                            break;
                        case DataType.Int64:
                            opcInfo.Values[i] = Convert.ToInt64(opcInfo.Values[i]);
                            break;
                        case DataType.UInt64:
                            opcInfo.Values[i] = Convert.ToUInt64(opcInfo.Values[i]);
                            break;
                        case DataType.Boolean:
                            // Convert.ToBoolean on a string accepts only "true"/"false" in any
                            // case; "1" throws.
                            opcInfo.Values[i] = Convert.ToBoolean(opcInfo.Values[i]);
                            break;
                        case DataType.DateTime:
                            // Parsed with the current culture, and an unparsable string throws.
                            // The UtcTime case below instead leaves an unparsable value unchanged.
                            opcInfo.Values[i] = Convert.ToDateTime(opcInfo.Values[i].ToString());
                            break;
                        case DataType.UtcTime:
                            {
                                if (DateTime.TryParse(opcInfo.Values[i].ToString(), out var d))
                                {
                                    opcInfo.Values[i] = d.ToUniversalTime();
                                }
                            };
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Test to see if an OPC status code indicates a "bad" status.
        /// </summary>
        /// <param name="code">Status code to test.</param>
        /// <returns>True if <paramref name="code"/> is the bad category; otherwise, false.</returns>
        public static bool IsBadStatus(uint code) 
        {
            // Bad depends only on the severity bits of the code, not on the specific error.
            return StatusCode.IsBad(new StatusCode(code));
        }

        public static string StatusText(uint code)
        {
            return new StatusCode(code).ToString();
        }
        #endregion

        #region Raw wrapper functions
        private static (IError, WrapperInstance) RawConnect(string configFile, string serverUrl, Action<string> messageCallback)
        {
            if (messageCallback != null)
            {
                // MessageDlg is static, so this dialog stays in effect for every later connection.
                // That includes later calls without a callback.
                ApplicationInstance.MessageDlg = new SimpleMessageDlg(messageCallback);
            }

            // Runs silently when there is no callback. Result blocks, and failures surface as an
            // AggregateException, whose inner messages the callers append.
            var appConfig = ApplicationInstance.LoadAppConfig(messageCallback == null, configFile, ApplicationType.Client, null, true, null).Result;
            if (appConfig == null)
            {
                return (new WrapperError("Application configuration error."), null);
            }

            // These override whatever the configuration file sets.
            appConfig.SecurityConfiguration.RejectSHA1SignedCertificates = true;
            appConfig.SecurityConfiguration.MinimumCertificateKeySize = 2048;

            var selectedEndpoint = new EndpointDescription(serverUrl)
            {
                SecurityMode = MessageSecurityMode.None,
                SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None",
            };

            var endpointConfiguration = EndpointConfiguration.Create(appConfig);
            var endpoint = new ConfiguredEndpoint(null, selectedEndpoint, endpointConfiguration);

            var session = Session.Create(
                appConfig,
                endpoint,
                true,
                "mojito",
                3600000u,
                null,
                null
            ).Result;

            // BrowseData is left null here; Browse must run before reading or writing.
            return (null, new WrapperInstance
            {
                Session = session
            });
        }

        private static BrowseInfo RawBrowse(WrapperInstance winst, string identifier)
        {
            // Only built-in type ids are matched exactly. Subtypes, enumerations and structures
            // map to Invalid, and WriteString then passes their values through unchanged.
            DataType datatype_from(NodeId dataType)
            {
                if (dataType == null) return DataType.Invalid;

                if (dataType == DataTypeIds.Boolean) return DataType.Boolean;
                else if (dataType == DataTypeIds.SByte) return DataType.SByte;
                else if (dataType == DataTypeIds.Byte) return DataType.Byte;
                else if (dataType == DataTypeIds.Int16) return DataType.Int16;
                else if (dataType == DataTypeIds.UInt16) return DataType.UInt16;
                else if (dataType == DataTypeIds.Int32) return DataType.Int32;
                else if (dataType == DataTypeIds.UInt32) return DataType.UInt32;
                else if (dataType == DataTypeIds.Int64) return DataType.Int64;
                else if (dataType == DataTypeIds.UInt64) return DataType.UInt64;
                else if (dataType == DataTypeIds.Float) return DataType.Single;
                else if (dataType == DataTypeIds.Double) return DataType.Double;
                else if (dataType == DataTypeIds.String) return DataType.String;
                else if (dataType == DataTypeIds.DateTime) return DataType.DateTime;
                else if (dataType == DataTypeIds.UtcTime) return DataType.UtcTime;
                else return DataType.Invalid;
            }
            var browseInfo = new BrowseInfo();
            var browser = new Browser(winst.Session)
            {
                BrowseDirection = BrowseDirection.Forward,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                NodeClassMask = 0,
                ContinueUntilDone = false
            };

            var allNodes = new List<NodeInfo>();
            // Holds only the nodes on the current recursion path, because each node is removed
            // again on the way back out. A reference cycle is cut, but a node reachable through
            // two parents is listed twice, once under each path.
            var ancestors = new HashSet<NodeId>();
            void browse_rec(NodeInfo currentNode)
            {
                if (!ancestors.Add(currentNode.Id))
                    return;

                // Only the root has an empty path, so the starting node itself is never listed.
                if (!string.IsNullOrEmpty(currentNode.Path))
                {
                    allNodes.Add(currentNode);
                }

                ReferenceDescriptionCollection references = null;
                try
                {
                    references = browser.Browse(currentNode.Id);
                }
                catch (Exception ex)
                {
                    // A node that fails to browse is recorded and treated as having no children,
                    // so the walk carries on with its siblings.
                    browseInfo.Unbrowsable.Add(ex.Message + ": " + currentNode.Path);
                    references = new ReferenceDescriptionCollection();
                }

                foreach (var node in references)
                {
                    var newInfo = new NodeInfo
                    {
                        Id = (NodeId)node.NodeId,
                        NodeClass = node.NodeClass,
                        DataType = DataType.Invalid,
                        ValueRank = ValueRanks.Any,
                    };

                    if (string.IsNullOrEmpty(currentNode.Path))
                    {
                        newInfo.Path = node.DisplayName.Text;
                    }
                    else
                    {
                        // Paths join display names with '.', e.g.
                        // "Main_Folder.Subfolder.Nodename". A name containing '.', or two siblings
                        // with the same name, produce paths that cannot be told apart.
                        newInfo.Path = currentNode.Path + "." + node.DisplayName.Text;
                    }

                    browse_rec(newInfo);
                }

                ancestors.Remove(currentNode.Id);
            }

            // Must be assigned before browse_rec, because a failed browse appends to this list.
            browseInfo.Unbrowsable = new List<string>();

            var root_node = new NodeInfo()
            {
                Path = "",
                Id = string.IsNullOrEmpty(identifier) ? ObjectIds.ObjectsFolder : new NodeId(identifier, 2),
                DataType = DataType.Invalid,
                NodeClass = NodeClass.Object,
                ValueRank = ValueRanks.Any,
            };
            browse_rec(root_node);


            var query_nodes = new ReadValueIdCollection(allNodes.Count);
            foreach (var nodeInfo in allNodes)
            {
                query_nodes.Add(new ReadValueId
                {
                    NodeId = nodeInfo.Id,
                    AttributeId = Attributes.DataType,
                });
            }

            winst.Session.Read(
                null,
                0,
                TimestampsToReturn.Neither,
                query_nodes,
                out var results,
                out var diagInfo
            );

            for (int i = 0; i < allNodes.Count; i++)
            {
                var nodeInfo = allNodes[i];
                // Results are in request order, so index i here is the same node as allNodes[i].
                var result = results[i];

                // Nodes without a DataType attribute, such as objects and folders, return no value
                // and keep Invalid.
                if (result.Value != null)
                {
                    nodeInfo.DataType = datatype_from(result.Value as NodeId);
                }
            }

            // Reuses the same request collection with only the attribute swapped, so the second
            // reply lines up index-for-index with allNodes too.
            foreach (var query_node in query_nodes)
            {
                query_node.AttributeId = Attributes.ValueRank;
            }

            winst.Session.Read(
                null,
                0,
                TimestampsToReturn.Neither,
                query_nodes,
                out results,
                out diagInfo
            );

            for (int i = 0; i < allNodes.Count; i++)
            {
                var nodeInfo = allNodes[i];
                var result = results[i];

                if (result.Value != null)
                {
                    nodeInfo.ValueRank = Convert.ToInt32(result.Value);
                }
            }

            browseInfo.Identifiers = new string[allNodes.Count];
            browseInfo.DataTypes = new DataType[allNodes.Count];
            browseInfo.ArrayFlags = new bool[allNodes.Count];
            // Replaced on every Browse, so identifiers from an earlier browse stop resolving.
            winst.BrowseData = new Dictionary<string, NodeInfo>(allNodes.Count);

            for (int i = 0; i < allNodes.Count; i++)
            {
                var node = allNodes[i];
                // If two nodes share a path, the indexer keeps the last one here, while
                // Identifiers still lists both.
                winst.BrowseData[node.Path] = node;
                browseInfo.Identifiers[i] = node.Path;
                browseInfo.DataTypes[i] = node.DataType;
                // Only ValueRank 0 or above counts as an array. Scalar (-1), the default Any (-2)
                // and -3 all give false.
                browseInfo.ArrayFlags[i] = node.ValueRank >= 0;
            }

            return browseInfo;
        }

        private static void RawRead(WrapperInstance winst, OpcInfo opcInfo)
        {
            var positions = new List<int>(opcInfo.Identifiers.Length);
            ReadValueIdCollection build_nodes_for_value_query()
            {
                var query_nodes = new ReadValueIdCollection(opcInfo.Identifiers.Length);
                for (int i = 0; i < opcInfo.Identifiers.Length; i++)
                {
                    var id = opcInfo.Identifiers[i];
                    if (winst.BrowseData.TryGetValue(id, out var nodeInfo))
                    {
                        // Records where each sent request came from in the caller's arrays. Reply
                        // i maps back to positions[i]; identifiers not sent leave gaps.
                        positions.Add(i);
                        query_nodes.Add(new ReadValueId
                        {
                            NodeId = nodeInfo.Id,
                            AttributeId = Attributes.Value,
                        });
                    }
                    else
                    {
                        // Unknown identifiers are not sent to the server; their Values entries
                        // stay as they were.
                        opcInfo.StatusCodes[i] = StatusCodes.BadNodeIdUnknown;
                    }
                }

                return query_nodes;
            }
            winst.Session.Read(
                null,
                0,
                TimestampsToReturn.Neither,
                build_nodes_for_value_query(),
                out var results,
                out var diagInfo
            );

            // Results come back in request order, one per sent entry. If no identifier was known,
            // nothing maps back, and only BadNodeIdUnknown codes remain.
            for (int i = 0; i < results.Count; i++)
            {
                opcInfo.Values[positions[i]] = results[i].Value;
                opcInfo.StatusCodes[positions[i]] = results[i].StatusCode.Code;
            }
        }

        private static void RawWrite(WrapperInstance winst, OpcInfo opcInfo)
        {
            var positions = new List<int>(opcInfo.Identifiers.Length);
            WriteValueCollection build_nodes_for_value_write()
            {
                var query_nodes = new WriteValueCollection(opcInfo.Identifiers.Length);
                for (int i = 0; i < opcInfo.Identifiers.Length; i++)
                {
                    var id = opcInfo.Identifiers[i];
                    if (winst.BrowseData.TryGetValue(id, out var nodeInfo))
                    {
                        positions.Add(i);
                        query_nodes.Add(new WriteValue
                        {
                            NodeId = nodeInfo.Id,
                            AttributeId = Attributes.Value,
                            Value =
                            {
                                Value = opcInfo.Values[i]
                            }
                        });
                    }
                    else
                    {
                        opcInfo.StatusCodes[i] = StatusCodes.BadNodeIdUnknown;
                    }
                }

                return query_nodes;
            }
            winst.Session.Write(
                null,
                build_nodes_for_value_write(),
                out var results,
                out var diagInfo
            );

            for (int i = 0; i < results.Count; i++)
            {
                // Only status codes are filled in; Values keeps what was sent.
                opcInfo.StatusCodes[positions[i]] = results[i].Code;
            }
        }
        #endregion
    }
    #endregion
}
