/*
 * Turns an entity's geometries into a byte stream with a BinaryWriter and returns the SHA-256 of
 * those bytes as a hex string. ComputeGeometryHash writes each geometry's common header and shape
 * data through WriteGeometry and WriteFaces, while ComputeLocalPlacementHash writes only each
 * geometry's local placement. Every double goes through Round before it is written, so values that
 * differ only past the fourth decimal give the same bytes. Geometries are written in list order,
 * so the same shapes in a different order hash differently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Application
{
    /// <summary>
    /// Computes stable hashes for <see cref="Entity"/> geometry data,
    /// used to deduplicate identical geometry across multiple IFC occurrences.
    /// </summary>
    internal static class EntitySignature
    {
        /// <summary>
        /// Decimal places kept by Round; for example 1.23456 and 1.23464 both become 1.2346 and
        /// hash alike.
        /// </summary>
        private const int RoundingDigits = 4;

        /// <summary>
        /// Returns a SHA-256 hex string that fingerprints the geometry shape (without local placement).
        /// Two entities with the same geometry shape produce the same hash regardless of their local placement.
        /// </summary>
        public static string ComputeGeometryHash(Entity entity)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            // The count comes first so the stream records where the list of geometries ends.
            bw.Write(entity.Geometries.Count);
            foreach (var geom in entity.Geometries)
                WriteGeometry(bw, geom);

            return Convert.ToHexString(SHA256.HashData(ms.ToArray()));
        }

        /// <summary>
        /// Returns a SHA-256 hex string from each geometry's LOCAL placement (transform only).
        /// Combined with <see cref="ComputeGeometryHash"/> this fingerprints a multi-geometry
        /// entity member exactly: same shapes AND same relative placements.
        /// </summary>
        public static string ComputeLocalPlacementHash(Entity entity)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write(entity.Geometries.Count);
            foreach (var geom in entity.Geometries)
            {
                // Origin, all three axes and scale are written for each geometry, so any change to
                // a rotation, offset or scale changes this hash.
                var lp = geom.LocalPlacement;
                WriteVector(bw, lp.Origin);
                WriteUnitVector(bw, lp.AxisX);
                WriteUnitVector(bw, lp.AxisY);
                WriteUnitVector(bw, lp.AxisZ);
                bw.Write(Round(lp.Scale));
            }

            return Convert.ToHexString(SHA256.HashData(ms.ToArray()));
        }

        // ─────────────────────────────────────────────────────────────────
        // Geometry serialization
        // ─────────────────────────────────────────────────────────────────

        private static void WriteGeometry(BinaryWriter bw, IGeometry geom)
        {
            // This common header is written for every geometry type before its own tag and data. A
            // null layer or material writes an empty string, so null and empty hash the same.
            bw.Write((int)geom.GeometryType);
            bw.Write(geom.Layer ?? string.Empty);
            bw.Write(geom.Material?.Name ?? string.Empty);
            bw.Write(Round(geom.ScaleFactor));

            switch (geom)
            {
                case FacetedBRep brep:
                    // BinaryWriter length-prefixes strings, so the tag cannot run into the
                    // following counts or names.
                    bw.Write("BRep");
                    WriteFaces(bw, brep.Faces);
                    break;

                case FacetedBRepWithTexture textured:
                    bw.Write("BRepT");
                    WriteFaces(bw, textured.Faces);
                    break;

                case GraphicsContainer graphics:
                    bw.Write("Graphics");
                    bw.Write(graphics.Lines.Count);
                    foreach (var line in graphics.Lines)
                    {
                        WriteVector(bw, line.NegativeEnd);
                        WriteVector(bw, line.PositiveEnd);
                    }
                    bw.Write(graphics.Arcs.Count);
                    foreach (var arc in graphics.Arcs)
                    {
                        WriteVector(bw, arc.Circle.Center);
                        bw.Write(Round(arc.Circle.Normal.X));
                        bw.Write(Round(arc.Circle.Normal.Y));
                        bw.Write(Round(arc.Circle.Normal.Z));
                        bw.Write(Round(arc.Circle.Radius));
                        bw.Write(Round(arc.StartAngle.Radians));
                        bw.Write(Round(arc.DeltaAngle.Radians));
                    }
                    break;

                case SweptDisk swept:
                    bw.Write("SweptDisk");
                    bw.Write(swept.SweptDisks.Count);
                    foreach (var disk in swept.SweptDisks)
                        bw.Write(disk.ToString() ?? string.Empty);
                    break;

                default:
                    // Other geometry types add only their full type name after the common header.
                    bw.Write(geom.GetType().FullName ?? "Unknown");
                    break;
            }
        }

        private static void WriteFaces(BinaryWriter bw, List<Face> faces)
        {
            bw.Write(faces.Count);
            foreach (var face in faces)
            {
                // Vertex and hole counts are written before each list so the boundaries between
                // faces, outlines and holes are kept in the bytes.
                bw.Write(face.Vertices.Count);
                foreach (var v in face.Vertices)
                    WriteVector(bw, v);

                bw.Write(face.Holes.Count);
                foreach (var hole in face.Holes)
                {
                    bw.Write(hole.Vertices.Count);
                    foreach (var v in hole.Vertices)
                        WriteVector(bw, v);
                }

                bw.Write(face.SurfaceMaterial?.Name ?? string.Empty);
                // The flag separates a face with no texture from one whose texture vectors are all
                // zero.
                bw.Write(face.Texture is not null);
                if (face.Texture is { } tex)
                {
                    WriteVector(bw, tex.Origin);
                    WriteVector(bw, tex.UAxis);
                    WriteVector(bw, tex.VAxis);
                }
            }
        }

        private static void WriteVector(BinaryWriter bw, Vector3 v)
        {
            bw.Write(Round(v.X));
            bw.Write(Round(v.Y));
            bw.Write(Round(v.Z));
        }

        private static void WriteUnitVector(BinaryWriter bw, UnitVector3 v)
        {
            bw.Write(Round(v.X));
            bw.Write(Round(v.Y));
            bw.Write(Round(v.Z));
        }

        /// <summary>
        /// Adding 0.0 turns negative zero into positive zero; for example Math.Round(-0.00003, 4)
        /// gives -0.0, which would otherwise write different bytes than 0.0.
        /// </summary>
        private static double Round(double d) => Math.Round(d, RoundingDigits) + 0.0;
    }
}
