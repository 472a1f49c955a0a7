// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        /// <summary>Stand-in setup.</summary>
        public ConnectorManager ConnectorManager { get; set; }
    }

    public class FabricationPart : Element
    {
        /// <summary>Stand-in setup.</summary>
        public ConnectorManager ConnectorManager { get; set; }
    }

    public class MEPModel : Element
    {
        /// <summary>Stand-in setup.</summary>
        public ConnectorManager ConnectorManager { get; set; }
    }

    /// <summary>The connectors of one element.</summary>
    public class ConnectorManager
    {
        /// <summary>Stand-in: the host makes these; here a test gives the owning element.</summary>
        public ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }

        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> connectors = new();

        public bool IsEmpty => connectors.Count == 0;

        internal void Add(Connector connector) => connectors.Add(connector);

        public IEnumerator<Connector> GetEnumerator() => connectors.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A connector keeps what it was given; reading Direction of one without a flow direction throws, as in the host.</summary>
    public class Connector
    {
        private readonly FlowDirectionType? direction;

        /// <summary>Stand-in: the host makes connectors; here a test adds one to a manager.</summary>
        public Connector(ConnectorManager manager, int id, ConnectorType connectorType, FlowDirectionType? direction, Transform coordinateSystem)
        {
            ConnectorManager = manager;
            Id = id;
            ConnectorType = connectorType;
            this.direction = direction;
            CoordinateSystem = coordinateSystem;
            manager.Connectors.Add(this);
        }

        public ConnectorManager ConnectorManager { get; }

        public int Id { get; }

        public ConnectorType ConnectorType { get; }

        public FlowDirectionType Direction =>
            direction ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector has no flow direction.");

        public Transform CoordinateSystem { get; }

        public XYZ Origin => CoordinateSystem.Origin;

        /// <summary>Stand-in setup.</summary>
        public string Description { get; set; } = "";

        /// <summary>The connectors this one is joined to.</summary>
        public ConnectorSet AllRefs { get; } = new ConnectorSet();

        /// <summary>Stand-in setup: joins two connectors both ways.</summary>
        public void ConnectTo(Connector other)
        {
            AllRefs.Add(other);
            other.AllRefs.Add(this);
        }
    }
}
