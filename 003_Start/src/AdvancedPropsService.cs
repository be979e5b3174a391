using System;
using Start.Core.Cdr;

namespace Start
{
    /// <summary>
    /// Stores and retrieves advanced props on CDR shapes.
    /// Round-trips through a marker embedded in the shape name.
    /// </summary>
    public partial class AdvancedPropsService
    {
        private readonly dynamic _app;
        private readonly ICdrAdapter _cdr;
        private const string Marker = "⌘AP:";

        public AdvancedPropsService(object app, ICdrAdapter cdr)
        {
            _app = app;
            _cdr = cdr;
        }

        /// <summary>Read advanced props from a shape. Returns empty data if none found.</summary>
        public AdvancedPropsData GetProps(dynamic shape)
        {
            if (shape == null) return new AdvancedPropsData();
            // Any failure reading the name or deserializing falls back to empty data.
            try
            {
                string name = shape.Name ?? "";
                // Ordinal match finds the marker by exact characters, not culture rules. The first
                // occurrence splits the name from the payload.
                int idx = name.IndexOf(Marker, StringComparison.Ordinal);
                if (idx < 0) return new AdvancedPropsData();
                // The payload runs from just after the marker to the end. For "Box⌘AP:{}", idx is
                // 3 and reading starts at index 7.
                return AdvancedPropsData.Deserialize(name.Substring(idx + Marker.Length));
            }
            catch { return new AdvancedPropsData(); }
        }

        /// <summary>Returns the display name without the stored props suffix.</summary>
        public string GetDisplayName(dynamic shape)
        {
            if (shape == null) return "";
            string name = shape.Name ?? "";
            int idx = name.IndexOf(Marker, StringComparison.Ordinal);
            return idx >= 0 ? name.Substring(0, idx) : name;
        }

        /// <summary>True if this shape has stored advanced props.</summary>
        public bool HasProps(dynamic shape)
        {
            if (shape == null) return false;
            try { return ((string)(shape.Name ?? "")).IndexOf(Marker, StringComparison.Ordinal) >= 0; }
            catch { return false; }
        }

        /// <summary>Write advanced props into the shape name.</summary>
        void WriteProps(dynamic shape, AdvancedPropsData data)
        {
            try
            {
                // Strip any existing payload first, so a rewrite replaces it instead of stacking a
                // second marker.
                string displayName = (string)GetDisplayName(shape);
                string json = data.Serialize();
                shape.Name = displayName + Marker + json;
            }
            catch { }
        }
    }
}
