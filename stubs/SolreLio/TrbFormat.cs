// Working replacement for the SolreLio 3D model library, written from this project's callers; not the library itself.
using System.Drawing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Brimeto.Technology.SolreLio.Components.Properties;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using Brimeto.Technology.SolreLio.Utility;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;

namespace Brimeto.Technology.SolreLio.Utility
{
    /// <summary>Binary forms of the geometry values and of counted lists.</summary>
    public static class TrbBinary
    {
        public static void WriteText(this BinaryWriter w, string s) { w.Write(s != null); if (s != null) w.Write(s); }
        public static string ReadText(this BinaryReader r) => r.ReadBoolean() ? r.ReadString() : null;

        public static void Write(this BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        public static Vector3 ReadVector3(this BinaryReader r) => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        public static UnitVector3 ReadUnitVector3(this BinaryReader r) => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

        public static void Write(this BinaryWriter w, AffineTransform3 t) { w.Write(t.AxisX); w.Write(t.AxisY); w.Write(t.AxisZ); w.Write(t.Origin); w.Write(t.Scale); }
        public static AffineTransform3 ReadTransform(this BinaryReader r) =>
            new(r.ReadUnitVector3(), r.ReadUnitVector3(), r.ReadUnitVector3(), r.ReadVector3(), r.ReadDouble());

        public static void Write(this BinaryWriter w, Arc3 a)
        {
            var c = a.Circle;
            w.Write(c.Center); w.Write(c.Normal); w.Write(c.UnitU); w.Write(c.UnitV); w.Write(c.Radius);
            w.Write(a.StartAngle.Radians); w.Write(a.DeltaAngle.Radians);
        }

        public static Arc3 ReadArc(this BinaryReader r) =>
            new(new Circle3(r.ReadVector3(), r.ReadUnitVector3(), r.ReadUnitVector3(), r.ReadUnitVector3(), r.ReadDouble()),
                Angle.FromRadians(r.ReadDouble()), Angle.FromRadians(r.ReadDouble()));

        public static void WriteList<T>(this BinaryWriter w, IReadOnlyCollection<T> items, Action<T> write)
        {
            w.Write(items.Count);
            foreach (var item in items) write(item);
        }

        /// <summary>Reads a counted list; a count larger than the bytes left is refused.</summary>
        public static List<T> ReadList<T>(this BinaryReader r, Func<T> read)
        {
            var count = r.ReadInt32();
            if (count < 0 || count > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Bad list length.");
            var list = new List<T>(count);
            for (var i = 0; i < count; i++) list.Add(read());
            return list;
        }
    }
}

namespace Brimeto.Technology.SolreLio.Builder.FlatBuffers
{
    /// <summary>
    /// The <c>.trb</c> layout: the 4 ASCII bytes "SLTB", a little-endian ushort version (1), the SHA-256 of the body, then
    /// the body as a zlib stream: every table in a fixed order, each a counted list written with <see cref="BinaryWriter"/>.
    /// </summary>
    public static class TrbFormat
    {
        public const ushort Version = 1;
        private const int HeaderLength = 4 + 2 + 32;
        private static readonly byte[] Magic = "SLTB"u8.ToArray();

        internal static byte[] Write(ModelData d)
        {
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
            {
                w.WriteList(d.Metadata, kv => { w.WriteText(kv.Key); w.WriteText(kv.Value); });
                w.WriteList(d.EntityList, e => { w.Write(e.Identifier?.Guid.ToByteArray() ?? new byte[16]); w.WriteText(e.ClassName); w.Write(e.GlobalPlacement); });
                w.WriteList(d.Nodes, n => { w.Write(n.ParentId); w.Write(n.ChildId); w.Write((int)n.Type); });
                w.WriteList(d.Layers, w.WriteText);
                w.WriteList(d.Textures, t => { w.Write(t.Length); w.Write(t); });
                w.WriteList(d.Materials, m =>
                {
                    w.WriteText(m.Name); w.Write(m.Color.ToArgb()); w.Write(m.TextureId); w.Write((int)m.Sidedness);
                    w.Write((int)m.LineStyle); w.Write((float)m.Metallic); w.Write((float)m.Roughness);
                });
                w.WriteList(d.Placements, w.Write);
                w.WriteList(d.BReps, b => WriteBRep(w, b));
                w.WriteList(d.BRepsWithNormals, b => { WriteBRep(w, b.FacetedBRep); w.WriteList(b.Normals ?? [], w.Write); });
                w.WriteList(d.BRepsWithTexture, b => { WriteBRep(w, b.FacetedBRep); w.WriteList(b.TextureCoordinates ?? [], v => { w.Write(v.X); w.Write(v.Y); }); });
                w.WriteList(d.Containers, c =>
                {
                    w.WriteList(c.Segments, s => { w.Write(s.NegativeEnd); w.Write(s.PositiveEnd); });
                    w.WriteList(c.Arcs, w.Write);
                });
                w.WriteList(d.SweptDisks, c => w.WriteList(c.SweptDiskSolids, s => { w.Write(s.Radius); w.WriteList(s.Wire.Edges, e => WriteEdge(w, e)); }));
                w.WriteList(d.Definitions, g =>
                {
                    w.Write((int)g.Type); w.Write(g.Index); w.Write(g.BoundingBox.Min); w.Write(g.BoundingBox.Max);
                });
                w.WriteList(d.Instances, i =>
                {
                    w.Write(i.EntityId); w.Write(i.DefinitionId); w.Write(i.LocalPlacementId); w.Write(i.SurfaceMaterialId); w.Write(i.LayerId);
                });
                w.WriteList(d.Owners, o =>
                {
                    foreach (var s in new[] { o.PersonIdentification, o.PersonFamilyName, o.PersonGivenName, o.PersonMiddleNames,
                                 o.PersonPrefixTitles, o.PersonSuffixTitles, o.OrganizationIdentification, o.OrganizationName,
                                 o.OrganizationDescription, o.ApplicationVersion, o.ApplicationFullName, o.ApplicationIdentifier })
                        w.WriteText(s);
                });
                w.WriteList(d.Histories, h => { w.Write((int)h.State); w.Write((int)h.ChangeAction); w.Write(h.CreationDate.ToBinary()); w.Write(h.LastModificationDate.ToBinary()); });
                w.WriteList(d.Names, w.WriteText);
                w.WriteList(d.ObjectTypes, w.WriteText);
                w.WriteList(d.Descriptions, w.WriteText);
                w.WriteList(d.Products, p => { w.Write(p.OwnerId); w.Write(p.HistoryId); w.Write(p.NameId); w.Write(p.ObjectTypeId); w.Write(p.DescriptionId); });
                w.WriteList(d.Bindings, b => { w.Write(b.EntityId); w.Write(b.ProductInformationId); });
                w.WriteList(d.PropertySets, s => { w.WriteText(s.Name); w.WriteList(s.Properties, p => WriteProperty(w, p)); });
                w.WriteList(d.PropertySetBindings, b => { w.Write(b.PropertySetId); w.Write(b.EntityId); });
            }

            var file = new MemoryStream();
            file.Write(Magic);
            file.Write(BitConverter.GetBytes(Version));
            file.Write(SHA256.HashData(body.ToArray()));
            using (var z = new ZLibStream(file, CompressionLevel.Optimal, leaveOpen: true)) body.WriteTo(z);
            return file.ToArray();
        }

        /// <summary>The model in <paramref name="bytes"/>, or null when they are not a complete, consistent model of this version.</summary>
        internal static ModelData TryRead(byte[] bytes)
        {
            if (bytes == null || bytes.Length < HeaderLength || !bytes.AsSpan(0, 4).SequenceEqual(Magic) || BitConverter.ToUInt16(bytes, 4) != Version)
                return null;

            try
            {
                var body = new MemoryStream();
                using (var z = new ZLibStream(new MemoryStream(bytes, HeaderLength, bytes.Length - HeaderLength), CompressionMode.Decompress)) z.CopyTo(body);
                if (!SHA256.HashData(body.ToArray()).AsSpan().SequenceEqual(bytes.AsSpan(6, 32))) return null;
                body.Position = 0;
                using var r = new BinaryReader(body, Encoding.UTF8);
                var d = new ModelData();
                d.Metadata.AddRange(r.ReadList(() => new KeyValuePair<string, string>(r.ReadText(), r.ReadText())));
                d.EntityList.AddRange(r.ReadList(() => new EntityInformation(new Builder.GuidIdentifier(new Guid(r.ReadBytes(16))), r.ReadText(), r.ReadTransform())));
                d.Nodes.AddRange(r.ReadList(() => new HierarchyNode(r.ReadUInt32(), r.ReadUInt32(), Known<HierarchyType>(r.ReadInt32()))));
                d.Layers.AddRange(r.ReadList(r.ReadText));
                d.Textures.AddRange(r.ReadList(() => Exactly(r, r.ReadInt32())));
                d.Materials.AddRange(r.ReadList(() =>
                {
                    var name = r.ReadText();
                    return new SurfaceMaterial(Color.FromArgb(r.ReadInt32()), r.ReadUInt32(), Known<Sidedness>(r.ReadInt32()),
                        Known<Builder.LineStyle>(r.ReadInt32()), r.ReadSingle(), r.ReadSingle(), name);
                }));
                d.Placements.AddRange(r.ReadList(r.ReadTransform));
                d.BReps.AddRange(r.ReadList(() => ReadBRep(r)));
                d.BRepsWithNormals.AddRange(r.ReadList(() => new FacetedBRepWithNormals(ReadBRep(r), r.ReadList(r.ReadVector3))));
                d.BRepsWithTexture.AddRange(r.ReadList(() => new FacetedBRepWithTexture(ReadBRep(r), r.ReadList(() => new Vector2(r.ReadDouble(), r.ReadDouble())))));
                d.Containers.AddRange(r.ReadList(() => new GraphicsContainer(r.ReadList(() => new Segment3(r.ReadVector3(), r.ReadVector3())), r.ReadList(r.ReadArc))));
                d.SweptDisks.AddRange(r.ReadList(() => new SweptDiskSolidContainer(r.ReadList(() =>
                {
                    var radius = r.ReadDouble();
                    return new SweptDiskSolid(new Wire(r.ReadList(() => ReadEdge(r))), radius);
                }))));
                d.Definitions.AddRange(r.ReadList(() => new GeometryDefinition(Known<GeometryType>(r.ReadInt32()), r.ReadUInt32(), new AxisAlignedBox3(r.ReadVector3(), r.ReadVector3()))));
                uint index = 0;
                d.Instances.AddRange(r.ReadList(() => new GeometryInstance(index++, r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32())));
                d.Owners.AddRange(r.ReadList(() =>
                {
                    var s = Enumerable.Range(0, 12).Select(_ => r.ReadText()).ToArray();
                    return new Builder.Owner(s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8], s[9], s[10], s[11]);
                }));
                d.Histories.AddRange(r.ReadList(() => new Builder.History(Known<Builder.OwnerHistoryState>(r.ReadInt32()), Known<Builder.OwnerHistoryChangeAction>(r.ReadInt32()),
                    DateTime.FromBinary(r.ReadInt64()), DateTime.FromBinary(r.ReadInt64()))));
                d.Names.AddRange(r.ReadList(r.ReadText));
                d.ObjectTypes.AddRange(r.ReadList(r.ReadText));
                d.Descriptions.AddRange(r.ReadList(r.ReadText));
                d.Products.AddRange(r.ReadList(() => new Product(r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32())));
                d.Bindings.AddRange(r.ReadList(() => new ProductBinding(r.ReadUInt32(), r.ReadUInt32())));
                d.PropertySets.AddRange(r.ReadList(() => new StoredPropertySet(r.ReadText(), r.ReadList(() => ReadProperty(r)))));
                d.PropertySetBindings.AddRange(r.ReadList(() => new PropertySetBinding(r.ReadUInt32(), r.ReadUInt32())));
                return body.Position == body.Length && IsConsistent(d) ? d : null;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException or OverflowException or FormatException)
            {
                return null;
            }
        }

        /// <summary>Every id names an existing row (uint.MaxValue is "no texture").</summary>
        private static bool IsConsistent(ModelData d)
        {
            static bool In(uint id, int count) => id < count;
            int entities = d.EntityList.Count;
            return d.Nodes.All(n => In(n.ParentId, entities) && In(n.ChildId, entities))
                && d.Materials.All(m => m.TextureId == uint.MaxValue || In(m.TextureId, d.Textures.Count))
                && d.Definitions.All(g => In(g.Index, d.CountOf(g.Type)))
                && d.Instances.All(i => In(i.EntityId, entities) && In(i.DefinitionId, d.Definitions.Count) && In(i.LocalPlacementId, d.Placements.Count)
                    && In(i.SurfaceMaterialId, d.Materials.Count) && In(i.LayerId, d.Layers.Count))
                && d.Products.All(p => In(p.OwnerId, d.Owners.Count) && In(p.HistoryId, d.Histories.Count) && In(p.NameId, d.Names.Count)
                    && In(p.ObjectTypeId, d.ObjectTypes.Count) && In(p.DescriptionId, d.Descriptions.Count))
                && d.Bindings.All(b => In(b.EntityId, entities) && In(b.ProductInformationId, d.Products.Count))
                && d.PropertySetBindings.All(b => In(b.PropertySetId, d.PropertySets.Count) && In(b.EntityId, entities));
        }

        private static T Known<T>(int value) where T : struct, Enum =>
            Enum.IsDefined(typeof(T), value) ? (T)(object)value : throw new InvalidDataException($"Unknown {typeof(T).Name} {value}.");

        private static byte[] Exactly(BinaryReader r, int length)
        {
            var bytes = r.ReadBytes(length);
            return bytes.Length == length ? bytes : throw new InvalidDataException("Truncated texture.");
        }

        private static double? ReadOptional(BinaryReader r)
        {
            var hasValue = r.ReadBoolean();
            var value = r.ReadDouble();
            return hasValue ? value : null;
        }

        private static void WriteBRep(BinaryWriter w, FacetedBRep b)
        {
            w.WriteList(b.Points, w.Write);
            w.WriteList(b.Faces, f =>
            {
                w.WriteList(f.VerticeIndexes, w.Write);
                w.WriteList(f.Holes, h => w.WriteList(h.VerticeIndexes, w.Write));
            });
        }

        private static FacetedBRep ReadBRep(BinaryReader r)
        {
            var points = r.ReadList(r.ReadVector3).ToArray();
            var faces = new List<int[]>();
            var holes = new Dictionary<int, int[][]>();
            foreach (var (loop, faceHoles) in r.ReadList(() => (r.ReadList(r.ReadInt32), r.ReadList(() => r.ReadList(r.ReadInt32).ToArray()))))
            {
                if (faceHoles.Count > 0) holes[faces.Count] = [.. faceHoles];
                faces.Add([.. loop]);
            }
            return new FacetedBRep(points, [.. faces], holes);
        }

        private static void WriteEdge(BinaryWriter w, Edge e)
        {
            switch (e)
            {
                case EdgeLineSegment3 l: w.Write((byte)0); w.Write(l.Segment.NegativeEnd); w.Write(l.Segment.PositiveEnd); break;
                case EdgeArc3 a: w.Write((byte)1); w.Write(a.Arc); break;
                case EdgePolyLineSegment3 p: w.Write((byte)2); w.WriteList(p.Vertices, w.Write); break;
                default: throw new NotSupportedException($"Edge kind {e.GetType().Name} cannot be written.");
            }
        }

        private static Edge ReadEdge(BinaryReader r) => r.ReadByte() switch
        {
            0 => new EdgeLineSegment3(new Segment3(r.ReadVector3(), r.ReadVector3())),
            1 => new EdgeArc3(r.ReadArc()),
            2 => new EdgePolyLineSegment3(r.ReadList(r.ReadVector3)),
            var k => throw new InvalidDataException($"Unknown edge kind {k}."),
        };

        private static void WriteProperty(BinaryWriter w, Property p)
        {
            w.WriteText(p.Name);
            switch (p)
            {
                case PropertyStringValue s: w.Write((byte)0); w.WriteText(s.StringValue); break;
                case PropertyIntValue i: w.Write((byte)1); w.Write(i.IntValue); break;
                case PropertyDoubleValue v: w.Write((byte)2); w.Write(v.DoubleValue); break;
                case PropertyBooleanValue b: w.Write((byte)3); w.Write(b.BooleanValue); break;
                case PropertyLengthMeasure l: w.Write((byte)4); w.Write(l.LengthAsMillimeters.HasValue); w.Write(l.LengthAsMillimeters ?? 0); break;
                case PropertyAreaMeasure a: w.Write((byte)5); w.Write(a.AreaValue); break;
                case PropertyVolumeMeasure v: w.Write((byte)6); w.Write(v.VolumeValue); break;
                case PropertyAngleMeasure a: w.Write((byte)7); w.Write(a.AngleValue.Radians); break;
                case PropertyMassMeasure m: w.Write((byte)8); w.Write(m.MassValue); break;
                default: throw new NotSupportedException($"Property kind {p.GetType().Name} cannot be written.");
            }
        }

        private static Property ReadProperty(BinaryReader r)
        {
            var name = r.ReadText();
            return r.ReadByte() switch
            {
                0 => new PropertyStringValue(name, r.ReadText()),
                1 => new PropertyIntValue(name, r.ReadInt32()),
                2 => new PropertyDoubleValue(name, r.ReadDouble()),
                3 => new PropertyBooleanValue(name, r.ReadBoolean()),
                4 => new PropertyLengthMeasure(name, ReadOptional(r)),
                5 => new PropertyAreaMeasure(name, r.ReadDouble()),
                6 => new PropertyVolumeMeasure(name, r.ReadDouble()),
                7 => new PropertyAngleMeasure(name, Angle.FromRadians(r.ReadDouble())),
                8 => new PropertyMassMeasure(name, r.ReadDouble()),
                var k => throw new InvalidDataException($"Unknown property kind {k}."),
            };
        }
    }
}
