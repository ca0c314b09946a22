// Stand-in for the OPC UA .NET stack: the node ids, status codes and service types that SumoOpc uses.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public sealed class NodeId
    {
        /// <summary>
        /// This stub has only numeric and string identifiers, while the real NodeId also takes Guid
        /// and opaque identifiers.
        /// </summary>
        public NodeId(uint value, ushort namespaceIndex = 0) : this((object)value, namespaceIndex) { }
        public NodeId(string value, ushort namespaceIndex) : this((object)value, namespaceIndex) { }

        private NodeId(object identifier, ushort namespaceIndex)
        {
            Identifier = identifier;
            NamespaceIndex = namespaceIndex;
        }

        public object Identifier { get; }
        public ushort NamespaceIndex { get; }

        public override bool Equals(object obj) =>
            obj is NodeId other && other.NamespaceIndex == NamespaceIndex && Equals(other.Identifier, Identifier);

        public override int GetHashCode() => NamespaceIndex ^ Identifier.GetHashCode();

        public static bool operator ==(NodeId a, NodeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NodeId a, NodeId b) => !(a == b);

        public override string ToString() =>
            (NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";") + (Identifier is string ? "s=" : "i=") + Identifier;
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId(85);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId(33);
    }

    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = new NodeId(1);
        public static readonly NodeId SByte = new NodeId(2);
        public static readonly NodeId Byte = new NodeId(3);
        public static readonly NodeId Int16 = new NodeId(4);
        public static readonly NodeId UInt16 = new NodeId(5);
        public static readonly NodeId Int32 = new NodeId(6);
        public static readonly NodeId UInt32 = new NodeId(7);
        public static readonly NodeId Int64 = new NodeId(8);
        public static readonly NodeId UInt64 = new NodeId(9);
        public static readonly NodeId Float = new NodeId(10);
        public static readonly NodeId Double = new NodeId(11);
        public static readonly NodeId String = new NodeId(12);
        public static readonly NodeId DateTime = new NodeId(13);
        public static readonly NodeId UtcTime = new NodeId(294);
    }

    public static class ValueRanks
    {
        public const int Any = -2;
        public const int Scalar = -1;
        public const int OneDimension = 1;
    }

    public static class Attributes
    {
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
    }

    public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2 }
    public enum BrowseDirection { Forward = 0 }
    public enum TimestampsToReturn { Neither = 3 }
    public enum MessageSecurityMode { None = 1 }
    public enum ApplicationType { Client = 1 }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadServerNotConnected = 0x800D0000;
        public const uint BadSessionClosed = 0x80260000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadTypeMismatch = 0x80740000;
    }

    public struct StatusCode
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

        public override string ToString()
        {
            foreach (var field in typeof(StatusCodes).GetFields())
                if ((uint)field.GetValue(null) == Code)
                    return field.Name;
            return "0x" + Code.ToString("X8");
        }
    }

    public sealed class ServiceResultException : Exception
    {
        public ServiceResultException(uint code, string message) : base(new StatusCode(code) + ": " + message) { }
    }

    public class DataValue
    {
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; } = new DataValue();
    }

    public class LocalizedText
    {
        public string Text { get; set; }
    }

    public class ReferenceDescription
    {
        /// <summary>
        /// This is a plain NodeId here, whereas in the real stack ReferenceDescription.NodeId is an
        /// ExpandedNodeId.
        /// </summary>
        public NodeId NodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public LocalizedText DisplayName { get; set; }
    }

    public class ReadValueIdCollection : List<ReadValueId>
    {
        public ReadValueIdCollection(int capacity) : base(capacity) { }
    }

    public class WriteValueCollection : List<WriteValue>
    {
        public WriteValueCollection(int capacity) : base(capacity) { }
    }

    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }
    public class DataValueCollection : List<DataValue> { }
    public class StatusCodeCollection : List<StatusCode> { }
    /// <summary>
    /// It holds plain objects here, where the real collection holds DiagnosticInfo entries.
    /// </summary>
    public class DiagnosticInfoCollection : List<object> { }
}
