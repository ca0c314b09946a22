// Stand-in for the controller (PLC, robot cell) that SumoOpc talks to: a simulated OPC UA server in this process,
// registered under its endpoint URL, whose variables the caller adds by dotted path.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Opc.Ua
{
    public sealed class SimulatedController
    {
        private sealed class Node
        {
            public NodeId Id;
            public NodeClass NodeClass;
            public string DisplayName;
            public NodeId DataType;
            public int ValueRank;
            public object Value;
            public readonly List<Node> Children = new List<Node>();
        }

        private static readonly ConcurrentDictionary<string, SimulatedController> Registered = new ConcurrentDictionary<string, SimulatedController>();

        private static readonly Dictionary<NodeId, Type> Types = new Dictionary<NodeId, Type>
        {
            { DataTypeIds.Boolean, typeof(bool) }, { DataTypeIds.SByte, typeof(sbyte) }, { DataTypeIds.Byte, typeof(byte) },
            { DataTypeIds.Int16, typeof(short) }, { DataTypeIds.UInt16, typeof(ushort) }, { DataTypeIds.Int32, typeof(int) },
            { DataTypeIds.UInt32, typeof(uint) }, { DataTypeIds.Int64, typeof(long) }, { DataTypeIds.UInt64, typeof(ulong) },
            { DataTypeIds.Float, typeof(float) }, { DataTypeIds.Double, typeof(double) }, { DataTypeIds.String, typeof(string) },
            { DataTypeIds.DateTime, typeof(DateTime) }, { DataTypeIds.UtcTime, typeof(DateTime) },
        };

        private readonly Dictionary<NodeId, Node> nodes = new Dictionary<NodeId, Node>();

        public SimulatedController(string endpointUrl)
        {
            nodes[ObjectIds.ObjectsFolder] = new Node { Id = ObjectIds.ObjectsFolder, NodeClass = NodeClass.Object, DisplayName = "Objects" };
            Registered[endpointUrl] = this;
        }

        internal static SimulatedController At(string endpointUrl) =>
            Registered.TryGetValue(endpointUrl, out var controller) ? controller : null;

        /// <summary>Adds the variable ns=2;s=path, and an Object node for each prefix of the path that is not there yet.</summary>
        public void AddVariable(string path, NodeId dataType, int valueRank, object value)
        {
            var node = nodes[ObjectIds.ObjectsFolder];
            var segments = path.Split('.');
            for (int i = 0; i < segments.Length; i++)
            {
                var id = new NodeId(string.Join(".", segments, 0, i + 1), 2);
                if (!nodes.TryGetValue(id, out var child))
                {
                    child = new Node { Id = id, NodeClass = NodeClass.Object, DisplayName = segments[i] };
                    nodes[id] = child;
                    node.Children.Add(child);
                }
                node = child;
            }
            node.NodeClass = NodeClass.Variable;
            node.DataType = dataType;
            node.ValueRank = valueRank;
            node.Value = value;
        }

        /// <summary>Adds a hierarchical reference from the node at one path to the node at another, which may close a cycle.</summary>
        public void AddReference(string sourcePath, string targetPath) =>
            nodes[new NodeId(sourcePath, 2)].Children.Add(nodes[new NodeId(targetPath, 2)]);

        internal ReferenceDescriptionCollection Browse(NodeId nodeId)
        {
            if (!nodes.TryGetValue(nodeId, out var node))
                throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, nodeId.ToString());
            var references = new ReferenceDescriptionCollection();
            foreach (var child in node.Children)
                references.Add(new ReferenceDescription { NodeId = child.Id, NodeClass = child.NodeClass, DisplayName = new LocalizedText { Text = child.DisplayName } });
            return references;
        }

        internal DataValue Read(ReadValueId item)
        {
            if (!nodes.TryGetValue(item.NodeId, out var node))
                return new DataValue { StatusCode = new StatusCode(StatusCodes.BadNodeIdUnknown) };
            if (node.NodeClass == NodeClass.Variable)
            {
                switch (item.AttributeId)
                {
                    case Attributes.Value: return new DataValue { Value = node.Value };
                    case Attributes.DataType: return new DataValue { Value = node.DataType };
                    case Attributes.ValueRank: return new DataValue { Value = node.ValueRank };
                }
            }
            // Object nodes answer every attribute with BadAttributeIdInvalid here, and variables
            // answer only Value, DataType and ValueRank, whereas an OPC UA server gives every node
            // its NodeClass, BrowseName and DisplayName attributes.
            return new DataValue { StatusCode = new StatusCode(StatusCodes.BadAttributeIdInvalid) };
        }

        internal StatusCode Write(WriteValue item)
        {
            if (!nodes.TryGetValue(item.NodeId, out var node))
                return new StatusCode(StatusCodes.BadNodeIdUnknown);
            // Only the Value attribute of a variable can be written here; an OPC UA server can
            // also accept writes to other attributes that its write mask allows.
            if (node.NodeClass != NodeClass.Variable || item.AttributeId != Attributes.Value)
                return new StatusCode(StatusCodes.BadNotWritable);
            var type = Types[node.DataType];
            var given = item.Value.Value?.GetType();
            var scalar = given == type;
            var array = given == type.MakeArrayType();
            if (!(node.ValueRank >= 0 ? array : node.ValueRank == ValueRanks.Scalar ? scalar : scalar || array))
                return new StatusCode(StatusCodes.BadTypeMismatch);
            node.Value = item.Value.Value;
            return new StatusCode(StatusCodes.Good);
        }
    }
}
