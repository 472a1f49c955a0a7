/*
 * Holds one mesh for export: a flat list of coordinate values, ushort indices into them, and
 * appearance data (color, alpha, material), plus an optional matrix and symbol link. GeometryHash
 * lazily fingerprints only the type, coordinates and indices, so meshes that differ only in
 * appearance share a hash.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    internal class GTCRvtGeom
    {
        /// <summary>
        /// Cached Base64 MD5 digest, empty until GeometryHash is first read.
        /// </summary>
        private string mGeometryHash;

        public List<double> points = new List<double>();
        /// <summary>
        /// Being ushort, each index value is at most 65535.
        /// </summary>
        public List<ushort> indices = new List<ushort>();
        public string type;
        public Autodesk.Revit.DB.Color color;
        public int alpha;
        /// <summary>
        /// Stays -1 until a material id is assigned.
        /// </summary>
        public ElementId materialId = new ElementId(-1L);

        private StringBuilder mHash = new StringBuilder();

        public string GeometryHash
        {
            get
            {
                // Computed once and then cached, so later changes to points or indices are not
                // reflected; fill both lists before the first read.
                if (string.IsNullOrEmpty(mGeometryHash))
                {
                    CalculateGeometryHash();
                }

                return mGeometryHash;
            }
        }
        public List<double> matrix;
        public bool issymbol = false;
        public string symbolid;
        public GTCRvtGeom() 
        {
            alpha = 0;
        }

        public void AddColor(Autodesk.Revit.DB.Color color)
        {
            this.color = color;
        }

        public Autodesk.Revit.DB.Color GetColor()
        {
            return color;
        }

        public void AddAlpha(int alpha)
        {
            this.alpha = alpha;
        }

        public int GetAlpha()
        {
            return alpha;
        }

        protected virtual void CalculateGeometryHash()
        {
            // The lock serializes concurrent calls that share the single mHash builder.
            lock (mHash)
            {
                mHash.Clear();
                mHash.Append(type);
                // Count prefixes keep the two lists apart: points {1,2} and indices {3} append
                // 2;1;2;1;3; after the type.
                mHash.Append(points.Count).Append(';');
                foreach (var point in points)
                {
                    mHash.Append(point).Append(';');
                }
                mHash.Append(indices.Count).Append(';');
                foreach (var index in indices)
                {
                    mHash.Append(index).Append(';');
                }

                // The 16-byte digest becomes a 24-character Base64 string.
                using (var md5 = MD5.Create())
                {
                    var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(mHash.ToString()));
                    mGeometryHash = System.Convert.ToBase64String(bytes);
                }
            }
        }
    }


}
